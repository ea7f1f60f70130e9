#!/bin/sh
# Installs what URL2FAX needs off Windows: Mono with Windows Forms and libgdiplus, from Debian.
set -e
SUDO=$([ "$(id -u)" = 0 ] || echo sudo)
$SUDO apt-get update
$SUDO env DEBIAN_FRONTEND=noninteractive apt-get install -y mono-devel libmono-system-windows-forms4.0-cil libgdiplus

#!/bin/sh
# Installs what URL2FAX needs off Windows: Mono with Windows Forms and libgdiplus, from Debian, and
# the TIFF writer of tiffsave.c in place of the GDI+ calls that libgdiplus leaves unimplemented.
set -e
SUDO=$([ "$(id -u)" = 0 ] || echo sudo)
LIBRARY=/usr/local/lib/liburl2fax-tiffsave.so
$SUDO apt-get update
$SUDO env DEBIAN_FRONTEND=noninteractive apt-get install -y mono-devel libmono-system-windows-forms4.0-cil libgdiplus libtiff-dev gcc
$SUDO gcc -shared -fPIC -o $LIBRARY "$(dirname "$0")/tiffsave.c" -ltiff -l:libgdiplus.so.0
# The dllentry map must come before the map of the whole library.
$SUDO mkdir -p /etc/mono/assemblies/System.Drawing
$SUDO tee /etc/mono/assemblies/System.Drawing/System.Drawing.config > /dev/null <<END
<configuration>
  <dllmap dll="gdiplus">
    <dllentry dll="$LIBRARY" name="GdipSaveImageToFile" target="TiffSave_SaveImageToFile"/>
    <dllentry dll="$LIBRARY" name="GdipSaveAddImage" target="TiffSave_SaveAddImage"/>
    <dllentry dll="$LIBRARY" name="GdipSaveAdd" target="TiffSave_SaveAdd"/>
  </dllmap>
  <dllmap dll="gdiplus" target="libgdiplus.so.0"/>
</configuration>
END

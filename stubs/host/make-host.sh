#!/usr/bin/env bash
# Lays out a stand-in host of the panel in DIR and writes DIR/psa.settings (the stand-in registry;
# point PSA_SETTINGS at it, and windir at DIR/win). Prints the settings file's path.
# The panel database comes from the DB_HOST DB_PORT DB_USER DB_PASSWORD DB_NAME env vars.
# The code composes Windows paths ("admin\bin"), which on Linux are single names: the entries
# below carry exactly those names.
set -euo pipefail
[ $# -eq 1 ] || { echo "usage: make-host.sh DIR" >&2; exit 1; }
mkdir -p "$1"
dir=$(cd "$1" && pwd)
here=$(cd "$(dirname "$0")" && pwd)
aspnet=$dir/aspnet/Framework/v4.0.30319/Config

mkdir -p "$dir/admin\\bin/BackupUtils" "$dir/admin\\bin64" "$dir/admin\\plib\\cu" "$dir/dumps" "$dir/tmp" \
         "$dir/mail" "$dir/state" "$aspnet"
ln -sfn "$here/websrvmng" "$dir/admin\\bin/websrvmng"
ln -sfn "$here/websrvmng" "$dir/admin\\bin64/websrvmng"
ln -sfn "$here/PSAMailbackup.exe" "$dir/admin\\bin/BackupUtils/PSAMailbackup.exe"
ln -sfn "$here/PSAMailrestore.exe" "$dir/admin\\bin/BackupUtils/PSAMailrestore.exe"
ln -sfn "$here/php.exe" "$dir/admin\\engine\\php.exe"
ln -sfn "$here/backup_encrypt.php" "$dir/admin\\plib\\cu/backup_encrypt.php"
ln -sfn "$here/appcmd.exe" "$dir/win\\System32\\inetsrv\\appcmd.exe"
touch "$dir/state/iis-sites"

cat >"$aspnet/machine.config" <<'XML'
<?xml version="1.0" encoding="utf-8"?>
<configuration>
  <connectionStrings>
    <add name="LocalSqlServer" connectionString="data source=.;Integrated Security=SSPI" providerName="System.Data.SqlClient" />
  </connectionStrings>
  <system.web>
    <customErrors mode="RemoteOnly" />
    <compilation defaultLanguage="vb" debug="false" />
    <globalization requestEncoding="utf-8" responseEncoding="utf-8" fileEncoding="utf-8" culture="" uiCulture="" />
    <authentication mode="Windows" />
    <sessionState timeout="20" />
  </system.web>
</configuration>
XML
cat >"$aspnet/web.config" <<'XML'
<?xml version="1.0" encoding="utf-8"?>
<configuration>
  <location allowOverride="true">
    <system.web>
      <trust level="Full" originUrl="" />
    </system.web>
  </location>
  <system.web>
    <compilation debug="false" />
  </system.web>
</configuration>
XML
cp "$aspnet/machine.config" "$aspnet/machine.config.default"
cp "$aspnet/web.config" "$aspnet/web.config.default"

mysqldump=$(command -v mysqldump || true)
cat >"$dir/psa.settings" <<EOF2
PRODUCT_ROOT_D=$dir
DUMP_D=$dir/dumps
DumpTempDir=$dir/tmp
MYSQL_BIN_D=${mysqldump:+$(dirname "$mysqldump")}
PSA_VERSION=12.5
isVps=0
MAIL_STORE_D=$dir/mail
ASPNET_CONFIG_D=$dir/aspnet
ComponentVersion.asp_dot_net4=4.0.30319
DB_HOST=${DB_HOST:-}
DB_PORT=${DB_PORT:-}
DB_USER=${DB_USER:-}
DB_PASSWORD=${DB_PASSWORD:-}
DB_NAME=${DB_NAME:-}
EOF2
echo "$dir/psa.settings"

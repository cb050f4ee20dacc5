# Мрежа за SQL Server: правила в защитната стена за инстанцията и за SQL Browser.
$ErrorActionPreference = 'Stop'
$inst = $env:PREP_SQL_INSTANCE
if ([string]::IsNullOrEmpty($inst)) { $inst = 'MSSQLSERVER' }
$code = 0

function Rule([string]$name, [string]$proto, [string]$port) {
    & netsh.exe advfirewall firewall delete rule name="$name" | Out-Null
    & netsh.exe advfirewall firewall add rule name="$name" dir=in action=allow protocol=$proto localport=$port profile=domain,private
    if ($LASTEXITCODE -ne 0) { $script:code = $LASTEXITCODE }
}

Write-Output ('Защитна стена за SQL Server (' + $inst + ')')
if ($inst -eq 'MSSQLSERVER') { Rule 'SQL Server' 'TCP' '1433' }
else { Rule ('SQL Server ' + $inst) 'TCP' '1433'; Rule 'SQL Browser' 'UDP' '1434' }
exit $code

# Windows: захранване без заспиване (работното място стои включено) и .NET 3.5 за по-старите програми.
# Изходният код е този на dism: 3010 значи, че Windows иска рестарт.
$ErrorActionPreference = 'Stop'

Write-Output 'Захранване: висока производителност, без заспиване и изключване на диска'
& powercfg.exe /setactive SCHEME_MIN
& powercfg.exe /change standby-timeout-ac 0
& powercfg.exe /change hibernate-timeout-ac 0
& powercfg.exe /change disk-timeout-ac 0
& powercfg.exe /hibernate off

Write-Output '.NET Framework 3.5'
& dism.exe /online /enable-feature /featurename:NetFx3 /all /norestart /quiet
$code = $LASTEXITCODE
Write-Output ('dism: код ' + $code)
exit $code

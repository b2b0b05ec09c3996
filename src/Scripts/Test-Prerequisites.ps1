# Checks the PowerShell version, the ActiveDirectory and GroupPolicy modules and access to the domain,
# and prints the result as one JSON object.
param([Parameter(Mandatory = $true)][string]$DomainName)
$ErrorActionPreference = 'Stop'

$issues = New-Object System.Collections.Generic.List[string]
$version = $PSVersionTable.PSVersion
if ([version]('{0}.{1}' -f $version.Major, $version.Minor) -lt [version]'5.1') {
    $issues.Add("PowerShell $version is older than the expected 5.1.")
}

$modules = foreach ($name in @('ActiveDirectory', 'GroupPolicy')) {
    $available = [bool](Get-Module -ListAvailable -Name $name)
    $imported = $false
    if ($available) {
        try {
            Import-Module $name
            $imported = [bool](Get-Module -Name $name)
        }
        catch {
            $issues.Add("The $name module could not be imported: " + $_.Exception.Message)
        }
    }
    else {
        $issues.Add("The $name module is not installed (RSAT).")
    }
    [ordered]@{ Name = $name; Available = $available; Imported = $imported }
}

$domainDns = $null
$controllerName = $null
try {
    $domainDns = (Get-ADDomain -Identity $DomainName -Server $DomainName).DNSRoot
    $controllerName = [string]((Get-ADDomainController -Server $DomainName).HostName | Select-Object -First 1)
}
catch {
    $issues.Add("The domain '$DomainName' could not be queried: " + $_.Exception.Message)
}

[ordered]@{
    Status             = if ($issues.Count -eq 0) { 'READY' } else { 'ERROR' }
    ComputerName       = (Get-CimInstance Win32_ComputerSystem).Name
    CurrentUser        = '{0}\{1}' -f [Environment]::UserDomainName, [Environment]::UserName
    PowerShellVersion  = $version.ToString()
    ExpectedPowerShell = '5.1'
    RequestedDomain    = $DomainName
    Domain             = $domainDns
    DomainController   = $controllerName
    Modules            = @($modules)
    Issues             = @($issues)
} | ConvertTo-Json -Depth 6 -Compress

# Verifies that the domain (and the chosen controller, when one is given) answers, and prints the
# verified names as one JSON object.
param(
    [Parameter(Mandatory = $true)][string]$DomainName,
    [string]$DomainController
)
$ErrorActionPreference = 'Stop'

$result = [ordered]@{
    Status                = 'ERROR'
    RequestedDomain       = $DomainName
    DomainDnsRoot         = $null
    DomainNetBIOSName     = $null
    ForestName            = $null
    DomainController      = $null
    ControllerSite        = $null
    ControllerIPv4Address = $null
    CurrentUser           = '{0}\{1}' -f [Environment]::UserDomainName, [Environment]::UserName
    Issues                = @()
}

$server = if ($DomainController) { $DomainController } else { $DomainName }
try {
    Import-Module ActiveDirectory
    $domain = Get-ADDomain -Identity $DomainName -Server $server
    $result.DomainDnsRoot = $domain.DNSRoot
    $result.DomainNetBIOSName = $domain.NetBIOSName
    $result.ForestName = $domain.Forest

    $controller = Get-ADDomainController -Server $server
    $result.DomainController = [string]($controller.HostName | Select-Object -First 1)
    $result.ControllerSite = $controller.Site
    $result.ControllerIPv4Address = $controller.IPv4Address
    $result.Status = 'READY'
}
catch {
    $result.Issues = @("The domain '$DomainName' could not be reached through '$server': " + $_.Exception.Message)
}

$result | ConvertTo-Json -Depth 6 -Compress

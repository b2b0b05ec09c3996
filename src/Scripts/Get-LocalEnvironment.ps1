# Reports this computer's name, domain membership and current user as one JSON object.
$ErrorActionPreference = 'Stop'

$result = [ordered]@{
    Operation      = 'Get-LocalEnvironment'
    Status         = 'READY'
    ComputerName   = $env:COMPUTERNAME
    IsDomainJoined = $false
    MachineDomain  = $null
    Workgroup      = $null
    CurrentUser    = '{0}\{1}' -f [Environment]::UserDomainName, [Environment]::UserName
    Issues         = @()
}

try {
    $system = Get-CimInstance Win32_ComputerSystem
    $result.ComputerName = $system.Name
    $result.IsDomainJoined = [bool]$system.PartOfDomain
    if ($system.PartOfDomain) {
        $result.MachineDomain = $system.Domain
    }
    else {
        $result.Workgroup = $system.Workgroup
    }
}
catch {
    $result.Status = 'ERROR'
    $result.Issues = @('Win32_ComputerSystem could not be read: ' + $_.Exception.Message)
}

$result | ConvertTo-Json -Depth 6 -Compress

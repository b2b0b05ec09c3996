# Backs up the domain's current GPOs into a source package folder under OutputDirectory: inventory,
# links, one backup and one XML report per selected GPO, error lists and a summary, which is also
# printed as one JSON object. The built-in default GPOs are listed but not backed up.
param(
    [Parameter(Mandatory = $true)][string]$DomainName,
    [Parameter(Mandatory = $true)][string]$OutputDirectory
)
$ErrorActionPreference = 'Stop'
Import-Module ActiveDirectory
Import-Module GroupPolicy

# Writes the rows, or only the header when there are none, so that every listed file exists.
function Write-PackageCsv($Rows, [string]$Path, [string[]]$Columns) {
    if ($Rows | Select-Object -First 1) {
        $Rows | Select-Object $Columns | Export-Csv -LiteralPath $Path -NoTypeInformation -Encoding UTF8
    }
    else {
        '"' + ($Columns -join '","') + '"' | Set-Content -LiteralPath $Path -Encoding UTF8
    }
}

$domain = Get-ADDomain -Identity $DomainName -Server $DomainName
$server = $domain.DNSRoot
$controller = Get-ADDomainController -Server $server
$createdAt = Get-Date
$packageName = 'SourcePackage-{0}-{1}' -f $server, $createdAt.ToString('yyyyMMdd-HHmmss')
$packagePath = Join-Path $OutputDirectory $packageName
$backupPath = Join-Path $packagePath 'Backups'
$reportPath = Join-Path $packagePath 'Reports'
New-Item -ItemType Directory -Path $backupPath -Force | Out-Null
New-Item -ItemType Directory -Path $reportPath -Force | Out-Null

$excludedNames = @('Default Domain Policy', 'Default Domain Controllers Policy')
$gpos = @(Get-GPO -All -Domain $server | Sort-Object DisplayName)
$selected = @($gpos | Where-Object { $excludedNames -notcontains $_.DisplayName })
$excluded = @($gpos | Where-Object { $excludedNames -contains $_.DisplayName })
$inventory = foreach ($gpo in $gpos) {
    [pscustomobject]@{
        Id               = $gpo.Id.ToString()
        DisplayName      = $gpo.DisplayName
        Owner            = $gpo.Owner
        GpoStatus        = $gpo.GpoStatus
        CreationTime     = $gpo.CreationTime.ToString('o')
        ModificationTime = $gpo.ModificationTime.ToString('o')
        Excluded         = $excludedNames -contains $gpo.DisplayName
    }
}
Write-PackageCsv $inventory (Join-Path $packagePath 'GPO-Inventory.csv') @('Id', 'DisplayName', 'Owner', 'GpoStatus', 'CreationTime', 'ModificationTime', 'Excluded')

$backupErrors = New-Object System.Collections.Generic.List[object]
$successfulBackups = 0
$validatedBackups = 0
$reportFailures = 0
foreach ($gpo in $selected) {
    try {
        $backup = Backup-GPO -Guid $gpo.Id -Path $backupPath -Domain $server
        $successfulBackups++
        $backupInfo = Join-Path (Join-Path $backupPath ('{' + $backup.Id + '}')) 'bkupInfo.xml'
        if (Test-Path -LiteralPath $backupInfo) {
            $validatedBackups++
        }
        else {
            $backupErrors.Add([pscustomobject]@{ Id = $gpo.Id.ToString(); DisplayName = $gpo.DisplayName; Stage = 'Validate'; Error = "Backup folder has no bkupInfo.xml: $backupInfo" })
        }
    }
    catch {
        $backupErrors.Add([pscustomobject]@{ Id = $gpo.Id.ToString(); DisplayName = $gpo.DisplayName; Stage = 'Backup'; Error = $_.Exception.Message })
    }

    try {
        Get-GPOReport -Guid $gpo.Id -ReportType Xml -Path (Join-Path $reportPath ($gpo.Id.ToString() + '.xml')) -Domain $server
    }
    catch {
        $reportFailures++
        $backupErrors.Add([pscustomobject]@{ Id = $gpo.Id.ToString(); DisplayName = $gpo.DisplayName; Stage = 'Report'; Error = $_.Exception.Message })
    }
}
Write-PackageCsv $backupErrors (Join-Path $packagePath 'GPO-Backup-Errors.csv') @('Id', 'DisplayName', 'Stage', 'Error')

$linkRows = New-Object System.Collections.Generic.List[object]
$linkErrors = New-Object System.Collections.Generic.List[object]
$targets = @($domain.DistinguishedName) + @(Get-ADOrganizationalUnit -Filter * -Server $server | ForEach-Object { $_.DistinguishedName })
foreach ($target in $targets) {
    try {
        foreach ($link in @((Get-GPInheritance -Target $target -Domain $server).GpoLinks)) {
            $linkRows.Add([pscustomobject]@{
                GpoId = $link.GpoId.ToString(); DisplayName = $link.DisplayName; Target = $target
                Enabled = $link.Enabled; Enforced = $link.Enforced; Order = $link.Order
            })
        }
    }
    catch {
        $linkErrors.Add([pscustomobject]@{ Target = $target; Error = $_.Exception.Message })
    }
}
Write-PackageCsv $linkRows (Join-Path $packagePath 'GPO-Links.csv') @('GpoId', 'DisplayName', 'Target', 'Enabled', 'Enforced', 'Order')
Write-PackageCsv $linkErrors (Join-Path $packagePath 'GPO-Link-Errors.csv') @('Target', 'Error')

$failedBackups = $selected.Count - $successfulBackups
$complete = $failedBackups -eq 0 -and $validatedBackups -eq $successfulBackups -and $reportFailures -eq 0 -and $linkErrors.Count -eq 0
$summary = [ordered]@{
    PackageName       = $packageName
    PackagePath       = $packagePath
    Domain            = $server
    DomainController  = [string]($controller.HostName | Select-Object -First 1)
    CreatedAt         = $createdAt.ToString('o')
    Status            = if ($complete) { 'Complete' } else { 'CompleteWithErrors' }
    GPOsDiscovered    = $gpos.Count
    GPOsExcluded      = $excluded.Count
    GPOsSelected      = $selected.Count
    SuccessfulBackups = $successfulBackups
    FailedBackups     = $failedBackups
    ValidatedBackups  = $validatedBackups
    ReportFailures    = $reportFailures
    LinkRows          = $linkRows.Count
    BackupErrorRows   = $backupErrors.Count
    LinkErrorRows     = $linkErrors.Count
    ExcludedGPOs      = @($excluded | ForEach-Object { [ordered]@{ Id = $_.Id.ToString(); DisplayName = $_.DisplayName } })
}
$json = $summary | ConvertTo-Json -Depth 6 -Compress
$json | Set-Content -LiteralPath (Join-Path $packagePath 'Package-Summary.json') -Encoding UTF8
$json

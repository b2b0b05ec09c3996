# Stand-in for the RSAT GroupPolicy module: the cmdlets and parameters the AEGIS scripts call,
# reading and changing the GPOs and links of the stand-in domain file (see StubDomain.ps1). Backups
# and reports are real files written from that record. Unknown domains, GPOs and targets throw.
. (Join-Path (Split-Path $PSScriptRoot) 'StubDomain.ps1')

function Get-GPO {
    [CmdletBinding()]
    param([Parameter(Mandatory = $true)][switch]$All, [string]$Domain)

    $data = Get-StubDomain
    Assert-StubServer $data $Domain
    foreach ($gpo in $data.Gpos) {
        ConvertTo-StubGpo $gpo $data
    }
}

function Backup-GPO {
    [CmdletBinding()]
    param([Parameter(Mandatory = $true)][string]$Guid, [Parameter(Mandatory = $true)][string]$Path, [string]$Domain)

    $data = Get-StubDomain
    Assert-StubServer $data $Domain
    $gpo = Find-StubGpo $data '' $Guid
    if (-not (Test-Path -LiteralPath $Path -PathType Container)) {
        throw "The backup directory '$Path' does not exist."
    }
    $backupId = [guid]::NewGuid()
    $backupFolder = New-Item -ItemType Directory -Path (Join-Path $Path ('{' + $backupId + '}'))
    $createdAt = Get-Date
    $info = [xml]'<BackupInst/>'
    foreach ($field in @(('GPOGuid', $gpo.Id), ('GPODisplayName', $gpo.DisplayName), ('GPODomain', $data.Domain.DNSRoot),
                         ('ID', $backupId), ('BackupTime', $createdAt.ToString('o')))) {
        $info.DocumentElement.AppendChild($info.CreateElement($field[0])).InnerText = [string]$field[1]
    }
    $info.Save((Join-Path $backupFolder.FullName 'bkupInfo.xml'))
    [pscustomobject]@{
        Id              = $backupId
        GpoId           = [guid]$gpo.Id
        DisplayName     = $gpo.DisplayName
        BackupDirectory = $Path
        CreationTime    = $createdAt
        DomainName      = $data.Domain.DNSRoot
    }
}

function Get-GPOReport {
    [CmdletBinding()]
    param(
        [Parameter(Mandatory = $true)][string]$Guid,
        [Parameter(Mandatory = $true)][ValidateSet('Xml')][string]$ReportType,
        [Parameter(Mandatory = $true)][string]$Path,
        [string]$Domain)

    $data = Get-StubDomain
    Assert-StubServer $data $Domain
    $gpo = Find-StubGpo $data '' $Guid
    $report = [xml]'<GPO/>'
    $root = $report.DocumentElement
    foreach ($field in @(('Identifier', "{$($gpo.Id)}"), ('Domain', $data.Domain.DNSRoot), ('Name', $gpo.DisplayName),
                         ('CreatedTime', ([datetime]$gpo.CreationTime).ToString('o')),
                         ('ModifiedTime', ([datetime]$gpo.ModificationTime).ToString('o')))) {
        $root.AppendChild($report.CreateElement($field[0])).InnerText = $field[1]
    }
    foreach ($link in @($data.Links | Where-Object { $_.GpoId -eq $gpo.Id })) {
        $linksTo = $root.AppendChild($report.CreateElement('LinksTo'))
        $linksTo.AppendChild($report.CreateElement('SOMPath')).InnerText = $link.Target
        $linksTo.AppendChild($report.CreateElement('Enabled')).InnerText = ([string]$link.Enabled).ToLowerInvariant()
        $linksTo.AppendChild($report.CreateElement('NoOverride')).InnerText = ([string]$link.Enforced).ToLowerInvariant()
    }
    $report.Save($Path)
}

function Get-GPInheritance {
    [CmdletBinding()]
    param([Parameter(Mandatory = $true, Position = 0)][string]$Target, [string]$Domain)

    $data = Get-StubDomain
    Assert-StubServer $data $Domain
    Assert-StubContainer $data $Target
    $links = foreach ($link in @($data.Links | Where-Object { $_.Target -eq $Target } | Sort-Object Order)) {
        [pscustomobject]@{
            GpoId       = [guid]$link.GpoId
            DisplayName = (Find-StubGpo $data '' $link.GpoId).DisplayName
            Enabled     = [bool]$link.Enabled
            Enforced    = [bool]$link.Enforced
            Order       = [int]$link.Order
            Target      = $link.Target
        }
    }
    [pscustomobject]@{ Path = $Target; GpoLinks = @($links) }
}

function New-GPO {
    [CmdletBinding()]
    param([Parameter(Mandatory = $true, Position = 0)][string]$Name, [string]$Domain)

    $data = Get-StubDomain
    Assert-StubServer $data $Domain
    if ($data.Gpos | Where-Object { $_.DisplayName -eq $Name }) {
        throw "A GPO named '$Name' already exists in the $($data.Domain.DNSRoot) domain."
    }
    $now = (Get-Date).ToString('s')
    $gpo = [pscustomobject]@{
        Id = [string][guid]::NewGuid(); DisplayName = $Name; Owner = "$($data.Domain.NetBIOSName)\Domain Admins"
        CreationTime = $now; ModificationTime = $now; GpoStatus = 'AllSettingsEnabled'
    }
    $data.Gpos += $gpo
    Save-StubDomain $data
    ConvertTo-StubGpo $gpo $data
}

function New-GPLink {
    [CmdletBinding()]
    param([Parameter(Mandatory = $true)][string]$Name, [Parameter(Mandatory = $true)][string]$Target, [string]$Domain)

    $data = Get-StubDomain
    Assert-StubServer $data $Domain
    Assert-StubContainer $data $Target
    $gpo = Find-StubGpo $data $Name ''
    $existing = @($data.Links | Where-Object { $_.Target -eq $Target })
    if ($existing | Where-Object { $_.GpoId -eq $gpo.Id }) {
        throw "The GPO '$Name' is already linked to '$Target'."
    }
    $link = [pscustomobject]@{ GpoId = $gpo.Id; Target = $Target; Enabled = $true; Enforced = $false; Order = $existing.Count + 1 }
    $data.Links += $link
    Save-StubDomain $data
    [pscustomobject]@{ GpoId = [guid]$gpo.Id; DisplayName = $Name; Enabled = $true; Enforced = $false; Target = $Target; Order = $link.Order }
}

function Remove-GPLink {
    [CmdletBinding()]
    param([Parameter(Mandatory = $true)][string]$Guid, [Parameter(Mandatory = $true)][string]$Target, [string]$Domain)

    $data = Get-StubDomain
    Assert-StubServer $data $Domain
    $gpo = Find-StubGpo $data '' $Guid
    if (-not ($data.Links | Where-Object { $_.GpoId -eq $gpo.Id -and $_.Target -eq $Target })) {
        throw "The GPO '$($gpo.DisplayName)' is not linked to '$Target'."
    }
    $data.Links = @($data.Links | Where-Object { -not ($_.GpoId -eq $gpo.Id -and $_.Target -eq $Target) })
    Save-StubDomain $data
}

Export-ModuleMember -Function Get-GPO, Backup-GPO, Get-GPOReport, Get-GPInheritance, New-GPO, New-GPLink, Remove-GPLink

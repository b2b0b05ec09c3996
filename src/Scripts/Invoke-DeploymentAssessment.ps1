# Read-only assessment: compares the reference data in Reference\ with the live domain (OUs, groups,
# memberships) and with the source package (GPOs by name, links by GPO and target). Writes the
# findings CSV, the JSON report and the summary to OutputDirectory and prints the counts.
param(
    [Parameter(Mandatory = $true)][string]$PackagePath,
    [Parameter(Mandatory = $true)][string]$DomainName,
    [Parameter(Mandatory = $true)][string]$OutputDirectory
)
$ErrorActionPreference = 'Stop'
Import-Module ActiveDirectory

$referencePath = Join-Path $PSScriptRoot 'Reference'
$findings = New-Object System.Collections.Generic.List[object]

function Add-Finding([string]$Status, [string]$Category, [string]$Item, [string]$Message, [string]$Expected, [string]$Actual) {
    $findings.Add([pscustomobject][ordered]@{
        Status = $Status; Category = $Category; Item = $Item; Message = $Message; Expected = $Expected; Actual = $Actual
    })
}

New-Item -ItemType Directory -Path $OutputDirectory -Force | Out-Null
$domain = Get-ADDomain -Identity $DomainName -Server $DomainName
$server = $domain.DNSRoot
$domainDn = $domain.DistinguishedName
Write-Output "Assessing $server and package $PackagePath against $referencePath"

function Get-ReferenceDn([string]$Path) {
    if ($Path) { "$Path,$domainDn" } else { $domainDn }
}

$referenceGroups = @(Import-Csv -LiteralPath (Join-Path $referencePath 'Groups.csv'))
try {
    $ous = @(Get-ADOrganizationalUnit -Filter * -Server $server | ForEach-Object { $_.DistinguishedName })
    foreach ($ou in Import-Csv -LiteralPath (Join-Path $referencePath 'OrganizationalUnits.csv')) {
        $dn = "OU=$($ou.Name)," + (Get-ReferenceDn $ou.Path)
        if ($ous -contains $dn) {
            Add-Finding 'PASS' 'AD-OU' $ou.Name "OU '$($ou.Name)' exists." $dn $dn
        }
        else {
            Add-Finding 'FAIL' 'AD-OU' $ou.Name "OU '$($ou.Name)' is missing." $dn ''
        }
    }
}
catch {
    Add-Finding 'ERROR' 'AD-OU' 'OrganizationalUnits' ('The OUs could not be checked: ' + $_.Exception.Message) '' ''
}

$groups = @()
try {
    $groups = @(Get-ADGroup -Filter * -Server $server)
    foreach ($group in $referenceGroups) {
        $dn = "CN=$($group.Name)," + (Get-ReferenceDn $group.Path)
        $found = $groups | Where-Object { $_.Name -eq $group.Name } | Select-Object -First 1
        if ($found) {
            Add-Finding 'PASS' 'AD-Group' $group.Name "Group '$($group.Name)' exists." $dn $found.DistinguishedName
        }
        else {
            Add-Finding 'FAIL' 'AD-Group' $group.Name "Group '$($group.Name)' is missing." $dn ''
        }
    }
}
catch {
    Add-Finding 'ERROR' 'AD-Group' 'Groups' ('The groups could not be checked: ' + $_.Exception.Message) '' ''
}

foreach ($membership in Import-Csv -LiteralPath (Join-Path $referencePath 'GroupMemberships.csv')) {
    $item = "$($membership.Group) -> $($membership.Member)"
    $memberReference = $referenceGroups | Where-Object { $_.Name -eq $membership.Member } | Select-Object -First 1
    $expected = if ($memberReference) { "CN=$($memberReference.Name)," + (Get-ReferenceDn $memberReference.Path) } else { $membership.Member }
    try {
        $members = @()
        if ($groups | Where-Object { $_.Name -eq $membership.Group }) {
            $members = @(Get-ADGroupMember -Identity $membership.Group -Server $server | ForEach-Object { $_.Name })
        }
        if ($members -contains $membership.Member) {
            Add-Finding 'PASS' 'AD-GroupMembership' $item "'$($membership.Member)' is a member of '$($membership.Group)'." $expected $membership.Member
        }
        else {
            Add-Finding 'FAIL' 'AD-GroupMembership' $item "'$($membership.Member)' is not a member of '$($membership.Group)'." $expected ''
        }
    }
    catch {
        Add-Finding 'ERROR' 'AD-GroupMembership' $item ('The membership could not be checked: ' + $_.Exception.Message) $expected ''
    }
}

$referenceGpos = @(Import-Csv -LiteralPath (Join-Path $referencePath 'GPOs.csv'))
$packageGpos = @(Import-Csv -LiteralPath (Join-Path $PackagePath 'GPO-Inventory.csv'))
$packageLinks = @(Import-Csv -LiteralPath (Join-Path $PackagePath 'GPO-Links.csv'))
foreach ($gpo in $referenceGpos) {
    $found = $packageGpos | Where-Object { $_.DisplayName -eq $gpo.Name } | Select-Object -First 1
    if ($found) {
        Add-Finding 'PASS' 'GPO' $gpo.Id "GPO '$($gpo.Name)' is in the package." $gpo.Name $found.Id
    }
    else {
        Add-Finding 'FAIL' 'GPO' $gpo.Id "GPO '$($gpo.Name)' is missing from the package." $gpo.Name ''
    }
}
foreach ($gpo in $packageGpos) {
    if (-not ($referenceGpos | Where-Object { $_.Name -eq $gpo.DisplayName })) {
        Add-Finding 'INFO' 'GPO' $gpo.Id "GPO '$($gpo.DisplayName)' is in the package but not in the reference." '' $gpo.DisplayName
    }
}

foreach ($link in Import-Csv -LiteralPath (Join-Path $referencePath 'GPOLinks.csv')) {
    $gpoName = ($referenceGpos | Where-Object { $_.Id -eq $link.GpoId } | Select-Object -First 1).Name
    $dn = Get-ReferenceDn $link.Target
    $item = "GPO '$gpoName' at '$dn'"
    if ($packageLinks | Where-Object { $_.DisplayName -eq $gpoName -and $_.Target -eq $dn }) {
        Add-Finding 'PASS' 'GPO-Link' $item "GPO '$gpoName' is linked at '$dn'." "$($link.GpoId)|$dn" $dn
    }
    else {
        Add-Finding 'FAIL' 'GPO-Link' $item "GPO '$gpoName' is not linked at '$dn'." "$($link.GpoId)|$dn" ''
    }
}

$findingsPath = Join-Path $OutputDirectory 'Assessment-Findings.csv'
$reportPath = Join-Path $OutputDirectory 'Assessment-Report.json'
$summaryPath = Join-Path $OutputDirectory 'Assessment-Summary.json'
$findings | Export-Csv -LiteralPath $findingsPath -NoTypeInformation -Encoding UTF8
[ordered]@{
    Domain      = $server
    PackagePath = $PackagePath
    GeneratedAt = (Get-Date).ToString('o')
    Findings    = $findings.ToArray()
} | ConvertTo-Json -Depth 6 | Set-Content -LiteralPath $reportPath -Encoding UTF8

$counts = [ordered]@{}
foreach ($status in @('PASS', 'FAIL', 'INFO', 'ERROR')) {
    $counts[$status] = @($findings | Where-Object { $_.Status -eq $status }).Count
    Write-Output ('{0}: {1}' -f $status, $counts[$status])
}
foreach ($finding in $findings | Where-Object { $_.Status -ne 'PASS' }) {
    Write-Output ('[{0}] {1} {2}: {3}' -f $finding.Status, $finding.Category, $finding.Item, $finding.Message)
}

[ordered]@{
    Status       = 'COMPLETE'
    Domain       = $server
    PassCount    = $counts['PASS']
    FailCount    = $counts['FAIL']
    InfoCount    = $counts['INFO']
    ErrorCount   = $counts['ERROR']
    FindingsPath = $findingsPath
    ReportPath   = $reportPath
    SummaryPath  = $summaryPath
} | ConvertTo-Json -Depth 6 | Set-Content -LiteralPath $summaryPath -Encoding UTF8
Write-Output "Assessment written to $OutputDirectory"

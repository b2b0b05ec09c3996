# Creates what the selection manifest lists, in the order OU, group, membership, GPO, link, from the
# reference data in Reference\. Skips what already exists, records each item's outcome in the summary
# and prints one line per item.
param(
    [Parameter(Mandatory = $true)][string]$DomainName,
    [Parameter(Mandatory = $true)][string]$ManifestPath,
    [Parameter(Mandatory = $true)][string]$OutputDirectory
)
$ErrorActionPreference = 'Stop'
Import-Module ActiveDirectory
Import-Module GroupPolicy

$referencePath = Join-Path $PSScriptRoot 'Reference'
$domain = Get-ADDomain -Identity $DomainName -Server $DomainName
$server = $domain.DNSRoot
$domainDn = $domain.DistinguishedName
$manifest = Get-Content -Raw -LiteralPath $ManifestPath | ConvertFrom-Json
$results = New-Object System.Collections.Generic.List[object]
Write-Output "Deploying $(@($manifest.Items).Count) selected item(s) to $server"

function Get-ReferenceDn([string]$Path) {
    if ($Path) { "$Path,$domainDn" } else { $domainDn }
}

function Get-ReferenceRow([string]$File, [string]$Column, [string]$Value) {
    $row = Import-Csv -LiteralPath (Join-Path $referencePath $File) | Where-Object { $_.$Column -eq $Value } | Select-Object -First 1
    if (-not $row) {
        throw "'$Value' is not in the reference data ($File)."
    }
    $row
}

# Runs one item's action: the check returns true when the item exists already.
function Invoke-Item($Entry, [scriptblock]$Exists, [scriptblock]$Create) {
    try {
        if (& $Exists) {
            $outcome = 'Skipped'
            $message = 'Already present.'
        }
        else {
            & $Create | Out-Null
            $outcome = 'Created'
            $message = 'Created.'
        }
    }
    catch {
        $outcome = 'Failed'
        $message = $_.Exception.Message
    }
    $results.Add([pscustomobject]@{ Category = $Entry.Category; Item = $Entry.Item; Outcome = $outcome; Message = $message })
    '{0} {1} {2}: {3}' -f $outcome.ToUpperInvariant(), $Entry.Category, $Entry.Item, $message
}

foreach ($category in @('AD-OU', 'AD-Group', 'AD-GroupMembership', 'GPO', 'GPO-Link')) {
    foreach ($entry in @($manifest.Items | Where-Object { $_.Category -eq $category })) {
        switch ($category) {
            'AD-OU' {
                Invoke-Item $entry {
                    $script:row = Get-ReferenceRow 'OrganizationalUnits.csv' 'Name' $entry.Item
                    $dn = "OU=$($row.Name)," + (Get-ReferenceDn $row.Path)
                    [bool](Get-ADOrganizationalUnit -Filter * -Server $server | Where-Object { $_.DistinguishedName -eq $dn })
                } {
                    New-ADOrganizationalUnit -Name $row.Name -Path (Get-ReferenceDn $row.Path) -Server $server
                }
            }
            'AD-Group' {
                Invoke-Item $entry {
                    $script:row = Get-ReferenceRow 'Groups.csv' 'Name' $entry.Item
                    [bool](Get-ADGroup -Filter * -Server $server | Where-Object { $_.Name -eq $row.Name })
                } {
                    New-ADGroup -Name $row.Name -Path (Get-ReferenceDn $row.Path) -GroupScope Global -GroupCategory Security -Server $server
                }
            }
            'AD-GroupMembership' {
                Invoke-Item $entry {
                    $parts = $entry.Item -split '\s*->\s*'
                    $script:row = Import-Csv -LiteralPath (Join-Path $referencePath 'GroupMemberships.csv') |
                        Where-Object { $_.Group -eq $parts[0] -and $_.Member -eq $parts[1] } | Select-Object -First 1
                    if (-not $row) {
                        throw "'$($entry.Item)' is not in the reference data (GroupMemberships.csv)."
                    }
                    [bool](Get-ADGroupMember -Identity $row.Group -Server $server | Where-Object { $_.Name -eq $row.Member })
                } {
                    Add-ADGroupMember -Identity $row.Group -Members $row.Member -Server $server
                }
            }
            'GPO' {
                Invoke-Item $entry {
                    $script:row = Get-ReferenceRow 'GPOs.csv' 'Id' $entry.Item
                    [bool](Get-GPO -All -Domain $server | Where-Object { $_.DisplayName -eq $row.Name })
                } {
                    New-GPO -Name $row.Name -Domain $server
                }
            }
            'GPO-Link' {
                Invoke-Item $entry {
                    $key = $entry.Expected -split '\|'
                    $script:row = Get-ReferenceRow 'GPOs.csv' 'Id' $key[0]
                    $script:target = $key[1]
                    [bool]((Get-GPInheritance -Target $target -Domain $server).GpoLinks | Where-Object { $_.DisplayName -eq $row.Name })
                } {
                    New-GPLink -Name $row.Name -Target $target -Domain $server
                }
            }
        }
    }
}

$failed = @($results | Where-Object { $_.Outcome -eq 'Failed' }).Count
$status = if ($failed -eq 0) { 'COMPLETE' } else { 'COMPLETED WITH ERRORS' }
[ordered]@{
    Status       = $status
    Domain       = $server
    ManifestPath = $ManifestPath
    Created      = @($results | Where-Object { $_.Outcome -eq 'Created' }).Count
    Skipped      = @($results | Where-Object { $_.Outcome -eq 'Skipped' }).Count
    Failed       = $failed
    Items        = $results.ToArray()
} | ConvertTo-Json -Depth 6 | Set-Content -LiteralPath (Join-Path $OutputDirectory 'Deployment-Summary.json') -Encoding UTF8
Write-Output "Deployment $status`: $failed item(s) failed."

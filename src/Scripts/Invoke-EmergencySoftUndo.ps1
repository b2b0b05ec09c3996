# Emergency soft undo: removes every link of every GPO whose name starts with AEGIS, on the domain
# root and every OU. The GPOs and AD objects stay. Writes a summary listing each link.
param(
    [Parameter(Mandatory = $true)][string]$DomainName,
    [Parameter(Mandatory = $true)][string]$OutputDirectory
)
$ErrorActionPreference = 'Stop'
Import-Module ActiveDirectory
Import-Module GroupPolicy

$domain = Get-ADDomain -Identity $DomainName -Server $DomainName
$server = $domain.DNSRoot
$aegisGpos = @(Get-GPO -All -Domain $server | Where-Object { $_.DisplayName -like 'AEGIS*' })
Write-Output "Found $($aegisGpos.Count) AEGIS GPO(s) in $server"

$links = New-Object System.Collections.Generic.List[object]
$targets = @($domain.DistinguishedName) + @(Get-ADOrganizationalUnit -Filter * -Server $server | ForEach-Object { $_.DistinguishedName })
foreach ($target in $targets) {
    foreach ($link in @((Get-GPInheritance -Target $target -Domain $server).GpoLinks | Where-Object { $_.DisplayName -like 'AEGIS*' })) {
        try {
            Remove-GPLink -Guid $link.GpoId -Target $target -Domain $server | Out-Null
            $outcome = 'Removed'
            $message = 'Unlinked.'
        }
        catch {
            $outcome = 'Failed'
            $message = $_.Exception.Message
        }
        $links.Add([pscustomobject]@{ GpoName = $link.DisplayName; GpoId = $link.GpoId.ToString(); Target = $target; Outcome = $outcome; Message = $message })
        Write-Output ("{0} link of '{1}' at '{2}': {3}" -f $outcome.ToUpperInvariant(), $link.DisplayName, $target, $message)
    }
}

if ($links.Count -eq 0) {
    Write-Output 'Nothing to unlink: no AEGIS GPO is linked anywhere in the domain.'
}

$failed = @($links | Where-Object { $_.Outcome -eq 'Failed' }).Count
$status = if ($failed -eq 0) { 'COMPLETE' } else { 'COMPLETED WITH ERRORS' }
[ordered]@{
    Status    = $status
    Domain    = $server
    AegisGpos = @($aegisGpos | ForEach-Object { $_.DisplayName })
    Removed   = @($links | Where-Object { $_.Outcome -eq 'Removed' }).Count
    Failed    = $failed
    Links     = $links.ToArray()
} | ConvertTo-Json -Depth 6 | Set-Content -LiteralPath (Join-Path $OutputDirectory 'Recovery-Summary.json') -Encoding UTF8
Write-Output "Emergency soft undo $status`: $failed link(s) failed."

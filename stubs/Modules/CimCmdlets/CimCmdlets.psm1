# Stand-in for the Windows CimCmdlets module: Get-CimInstance answers Win32_ComputerSystem from the
# computer record of the stand-in domain file (see StubDomain.ps1).
. (Join-Path (Split-Path $PSScriptRoot) 'StubDomain.ps1')

function Get-CimInstance {
    [CmdletBinding()]
    param([Parameter(Mandatory = $true, Position = 0)][string]$ClassName)

    if ($ClassName -ne 'Win32_ComputerSystem') {
        throw "Invalid class: $ClassName"
    }
    (Get-StubDomain).Computer
}

Export-ModuleMember -Function Get-CimInstance

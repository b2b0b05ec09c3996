# Stand-in for the RSAT ActiveDirectory module: the cmdlets and parameters the AEGIS scripts call,
# reading and changing the stand-in domain file (see StubDomain.ps1). Unknown domains, servers and
# objects throw, as do duplicates and missing parents on creation.
. (Join-Path (Split-Path $PSScriptRoot) 'StubDomain.ps1')

function Get-ADDomain {
    [CmdletBinding()]
    param([Parameter(Position = 0)][string]$Identity, [string]$Server)

    $data = Get-StubDomain
    Assert-StubServer $data $Identity
    Assert-StubServer $data $Server
    [pscustomobject]@{
        DNSRoot           = $data.Domain.DNSRoot
        NetBIOSName       = $data.Domain.NetBIOSName
        Forest            = $data.Domain.Forest
        DistinguishedName = $data.Domain.DistinguishedName
        PDCEmulator       = $data.DomainController.HostName
    }
}

function Get-ADDomainController {
    [CmdletBinding()]
    param([string]$Server)

    $data = Get-StubDomain
    Assert-StubServer $data $Server
    [pscustomobject]@{
        HostName    = $data.DomainController.HostName
        Site        = $data.DomainController.Site
        IPv4Address = $data.DomainController.IPv4Address
        Domain      = $data.Domain.DNSRoot
    }
}

function Get-ADOrganizationalUnit {
    [CmdletBinding()]
    param([Parameter(Mandatory = $true)][string]$Filter, [string]$Server)

    $data = Get-StubDomain
    Assert-StubServer $data $Server
    if ($Filter -ne '*') {
        throw "The stand-in supports only -Filter *."
    }
    $data.OrganizationalUnits
}

function Get-ADGroup {
    [CmdletBinding()]
    param([Parameter(Mandatory = $true)][string]$Filter, [string]$Server)

    $data = Get-StubDomain
    Assert-StubServer $data $Server
    if ($Filter -ne '*') {
        throw "The stand-in supports only -Filter *."
    }
    $data.Groups | Select-Object Name, DistinguishedName, GroupScope, GroupCategory
}

function Get-ADGroupMember {
    [CmdletBinding()]
    param([Parameter(Mandatory = $true, Position = 0)][string]$Identity, [string]$Server)

    $data = Get-StubDomain
    Assert-StubServer $data $Server
    foreach ($member in @((Find-StubGroup $data $Identity).Members)) {
        Find-StubGroup $data $member | Select-Object Name, DistinguishedName
    }
}

function New-ADOrganizationalUnit {
    [CmdletBinding()]
    param([Parameter(Mandatory = $true, Position = 0)][string]$Name, [Parameter(Mandatory = $true)][string]$Path, [string]$Server)

    $data = Get-StubDomain
    Assert-StubServer $data $Server
    Assert-StubContainer $data $Path
    $dn = "OU=$Name,$Path"
    if ($data.OrganizationalUnits | Where-Object { $_.DistinguishedName -eq $dn }) {
        throw "An attempt was made to add an object to the directory with a name that is already in use: '$dn'."
    }
    $data.OrganizationalUnits += [pscustomobject]@{ Name = $Name; DistinguishedName = $dn }
    Save-StubDomain $data
}

function New-ADGroup {
    [CmdletBinding()]
    param(
        [Parameter(Mandatory = $true, Position = 0)][string]$Name,
        [Parameter(Mandatory = $true)][string]$Path,
        [Parameter(Mandatory = $true)][ValidateSet('DomainLocal', 'Global', 'Universal')][string]$GroupScope,
        [ValidateSet('Security', 'Distribution')][string]$GroupCategory = 'Security',
        [string]$Server)

    $data = Get-StubDomain
    Assert-StubServer $data $Server
    Assert-StubContainer $data $Path
    if ($data.Groups | Where-Object { $_.Name -eq $Name }) {
        throw "The specified group already exists: '$Name'."
    }
    $data.Groups += [pscustomobject]@{
        Name = $Name; DistinguishedName = "CN=$Name,$Path"; GroupScope = $GroupScope; GroupCategory = $GroupCategory; Members = @()
    }
    Save-StubDomain $data
}

function Add-ADGroupMember {
    [CmdletBinding()]
    param([Parameter(Mandatory = $true, Position = 0)][string]$Identity, [Parameter(Mandatory = $true)][string[]]$Members, [string]$Server)

    $data = Get-StubDomain
    Assert-StubServer $data $Server
    $group = Find-StubGroup $data $Identity
    foreach ($member in $Members) {
        $name = (Find-StubGroup $data $member).Name
        if ($name -notin @($group.Members)) {
            $group.Members = @($group.Members) + $name
        }
    }
    Save-StubDomain $data
}

Export-ModuleMember -Function Get-ADDomain, Get-ADDomainController, Get-ADOrganizationalUnit, Get-ADGroup, Get-ADGroupMember,
    New-ADOrganizationalUnit, New-ADGroup, Add-ADGroupMember

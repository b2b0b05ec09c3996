# Stand-in helper shared by the stand-in modules in this folder: loads and saves the JSON domain file
# named by AEGIS_STUB_DOMAIN_FILE and checks the objects that a cmdlet names, throwing as the real
# cmdlets do when one is not there.

function Get-StubDomain {
    Get-Content -Raw -LiteralPath $env:AEGIS_STUB_DOMAIN_FILE | ConvertFrom-Json
}

function Save-StubDomain($Data) {
    $Data | ConvertTo-Json -Depth 10 | Set-Content -LiteralPath $env:AEGIS_STUB_DOMAIN_FILE
}

# A -Server, -Domain or -Identity of a domain: its DNS or NetBIOS name, or its controller.
function Assert-StubServer($Data, [string]$Name) {
    if ($Name -and $Name -notin @($Data.Domain.DNSRoot, $Data.Domain.NetBIOSName, $Data.DomainController.HostName)) {
        throw "Unable to contact the server '$Name'. This may be because this server does not exist, it is currently down, or it does not have the Active Directory Web Services running."
    }
}

# A parent path or link target: the domain root or an existing OU.
function Assert-StubContainer($Data, [string]$DistinguishedName) {
    if ($DistinguishedName -ne $Data.Domain.DistinguishedName -and
        -not ($Data.OrganizationalUnits | Where-Object { $_.DistinguishedName -eq $DistinguishedName })) {
        throw "Directory object not found: '$DistinguishedName'."
    }
}

function Find-StubGroup($Data, [string]$Identity) {
    $group = $Data.Groups | Where-Object { $_.Name -eq $Identity -or $_.DistinguishedName -eq $Identity }
    if (-not $group) {
        throw "Cannot find an object with identity: '$Identity' under: '$($Data.Domain.DistinguishedName)'."
    }
    $group
}

function Find-StubGpo($Data, [string]$Name, [string]$Guid) {
    $gpo = $Data.Gpos | Where-Object { ($Guid -and $_.Id -eq $Guid) -or ($Name -and $_.DisplayName -eq $Name) }
    if (-not $gpo) {
        throw "The GPO '$Name$Guid' was not found in the $($Data.Domain.DNSRoot) domain."
    }
    $gpo
}

function ConvertTo-StubGpo($Gpo, $Data) {
    [pscustomobject]@{
        Id               = [guid]$Gpo.Id
        DisplayName      = $Gpo.DisplayName
        DomainName       = $Data.Domain.DNSRoot
        Owner            = $Gpo.Owner
        GpoStatus        = $Gpo.GpoStatus
        CreationTime     = [datetime]$Gpo.CreationTime
        ModificationTime = [datetime]$Gpo.ModificationTime
    }
}

# Host actions for the SolvoTec updater on the installed Windows machine; WindowsUpdateHost runs it from the
# program folder. The maintenance handshake uses <DataRoot>\updates\maintenance.json (written here, with the
# nonce) and maintenance-ack.json (written by the agent with the same nonce). Any failure exits non-zero.
param(
    [Parameter(Mandatory = $true)][ValidateSet('Status', 'Quiesce', 'Stop', 'Preflight', 'Start', 'Health', 'Release')][string]$Action,
    [Parameter(Mandatory = $true)][string]$InstallRoot,
    [Parameter(Mandatory = $true)][string]$DataRoot,
    [string]$Nonce = ''
)
$ErrorActionPreference = 'Stop'
$ServiceName = 'SolvoTec.Agent.Pruebas'
$updates = Join-Path $DataRoot 'updates'
$request = Join-Path $updates 'maintenance.json'
$ack = Join-Path $updates 'maintenance-ack.json'

function Require-Nonce { if (-not $Nonce) { throw 'Nonce requerido.' } }
function Get-Agent { Get-Service -Name $ServiceName -ErrorAction SilentlyContinue }
function Wait-Ack([int]$Seconds) {
    $deadline = (Get-Date).AddSeconds($Seconds)
    while ((Get-Date) -lt $deadline) {
        if (Test-Path -LiteralPath $ack) {
            try { if ((Get-Content -LiteralPath $ack -Raw | ConvertFrom-Json).nonce -eq $Nonce) { return } } catch { }
        }
        Start-Sleep -Milliseconds 500
    }
    throw "El agente no confirmó el mantenimiento $Nonce."
}

try {
    switch ($Action) {
        'Status' { $service = Get-Agent; if ($service -and $service.Status -eq 'Running') { 'True' } else { 'False' } }
        'Quiesce' {
            Require-Nonce
            New-Item -ItemType Directory -Force -Path $updates | Out-Null
            Remove-Item -LiteralPath $ack -Force -ErrorAction SilentlyContinue
            $json = @{ nonce = $Nonce; requestedUtc = (Get-Date).ToUniversalTime().ToString('o') } | ConvertTo-Json
            [IO.File]::WriteAllText("$request.tmp", $json)
            Move-Item -LiteralPath "$request.tmp" -Destination $request -Force
            $service = Get-Agent
            if ($service -and $service.Status -eq 'Running') { Wait-Ack 120 }
        }
        'Stop' {
            $service = Get-Agent
            if ($service -and $service.Status -ne 'Stopped') { Stop-Service -Name $ServiceName; $service.WaitForStatus('Stopped', [TimeSpan]::FromSeconds(120)) }
        }
        'Preflight' {
            foreach ($file in @('SolvoTec.Agent.exe', 'updater\Update-Host.ps1', 'updater\release-public.pem')) {
                if (-not (Test-Path -LiteralPath (Join-Path $InstallRoot $file) -PathType Leaf)) { throw "Falta $file." }
            }
        }
        'Start' {
            $service = Get-Agent
            if (-not $service) { throw 'Servicio no instalado.' }
            Start-Service -Name $ServiceName
            $service.WaitForStatus('Running', [TimeSpan]::FromSeconds(120))
        }
        'Health' { Require-Nonce; Remove-Item -LiteralPath $ack -Force -ErrorAction SilentlyContinue; Wait-Ack 120 }
        'Release' {
            Require-Nonce
            if (Test-Path -LiteralPath $request) {
                if ((Get-Content -LiteralPath $request -Raw | ConvertFrom-Json).nonce -ne $Nonce) { throw 'El mantenimiento pertenece a otra actualización.' }
                Remove-Item -LiteralPath $request -Force
            }
            Remove-Item -LiteralPath $ack -Force -ErrorAction SilentlyContinue
        }
    }
    exit 0
}
catch {
    [Console]::Error.WriteLine($_.Exception.Message)
    exit 1
}

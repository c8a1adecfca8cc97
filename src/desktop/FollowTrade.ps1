param([switch]$SelfTest, [switch]$UiSmokeTest, [string]$DataRoot)

# Any failure stops the script, so the launcher reports it.
$ErrorActionPreference = 'Stop'

if (-not $DataRoot) { $DataRoot = Join-Path ([Environment]::GetFolderPath('LocalApplicationData')) 'FollowTrade' }
if (-not (Test-Path -LiteralPath $DataRoot -PathType Container)) { New-Item -ItemType Directory -Path $DataRoot | Out-Null }

if ($SelfTest) {
    "Application root: $FollowTradeApplicationRoot"
    "Data root: $DataRoot"
    $probe = Join-Path $DataRoot ('self-test-' + [Guid]::NewGuid() + '.tmp')
    Set-Content -LiteralPath $probe -Value 'FollowTrade'
    $readBack = Get-Content -LiteralPath $probe
    Remove-Item -LiteralPath $probe
    if ($readBack -ne 'FollowTrade') { Write-Error "The data root could not be read back: $DataRoot" }
    'Self-test passed.'
    return
}

Add-Type -AssemblyName System.Windows.Forms
$form = New-Object System.Windows.Forms.Form
$form.Text = 'WS Terminal'
if ($UiSmokeTest) {
    $form.Show()
    $form.Close()
    'UI smoke test passed: the main window opened and closed.'
    return
}
[System.Windows.Forms.Application]::Run($form)

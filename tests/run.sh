#!/usr/bin/env bash
# Builds the setup, then runs it under Mono on its own X display as a user does, each case with
# its own HOME and registry, Word given by stubs/WINWORD, and answers its message boxes with
# xdotool. The last line is "N passed, N failed".
set -u
root=$(cd "$(dirname "$0")/.." && pwd)
if [ "${1:-}" != --on-display ]; then
    dotnet build -nologo -v q "$root/SELFEditorSetup.csproj" || exit 1
    exec xvfb-run -a bash "$0" --on-display
fi
unset XDG_CONFIG_HOME
template=$root/src/SELFEditor.dotm
startup=.config/Microsoft/Word/STARTUP
passed=0 failed=0

setup() { mono "$root/bin/Debug/net48/SELFEditorSetup.exe" >/dev/null 2>&1 & app=$!; }
window() { timeout 20 xdotool search --sync --onlyvisible --name "^$1\$" | head -n 1; }
# Succeeds once the command given fails, polling for ten seconds at most.
gone() {
    for _ in $(seq 50); do
        "$@" >/dev/null 2>&1 || return 0
        sleep 0.2
    done
    return 1
}
# Presses a key in a window and waits until the window is gone.
press() { [ -n "$1" ] && xdotool key --window "$1" "$2" 2>/dev/null && gone xdotool getwindowname "$1"; }
box() { press "$(window "$1")" "$2"; }
# Succeeds when the setup has ended by itself, after the boxes answered so far.
ended() { gone kill -0 "$app" && wait "$app"; }
# Sets Word's own Startup folder, STARTUP-PATH, in Mono's registry of the current user.
word_options() {
    local key=$HOME/.mono/registry/CurrentUser/software/microsoft/office/16.0/word/options
    mkdir -p "$key" &&
        printf '<values>\n<value name="STARTUP-PATH"\ntype="string">%s</value>\n</values>\n' "$1" > "$key/values.xml"
}
nothing_written() { [ -z "$(find "$HOME" -name 'SELFEditor.dotm*')" ]; }
installed() { box 'SELF Editor Setup' Return && ended && cmp -s "$1/SELFEditor.dotm" "$template"; }

case_install() {
    "$root/stubs/WINWORD" --register && setup && installed "$HOME/$startup"
}
case_word_startup_path() {
    "$root/stubs/WINWORD" --register && word_options '%HOME%/wordstart' && setup &&
        installed "$HOME/wordstart" && [ ! -e "$HOME/$startup" ]
}
case_reinstall_backs_up() {
    mkdir -p "$HOME/$startup" && echo old > "$HOME/$startup/SELFEditor.dotm" &&
        "$root/stubs/WINWORD" --register && setup && installed "$HOME/$startup" &&
        ls "$HOME/$startup" | grep -qxE 'SELFEditor\.dotm\.bak_[0-9]{8}_[0-9]{6}' &&
        [ "$(cat "$HOME/$startup"/SELFEditor.dotm.bak_*)" = old ]
}
case_word_not_installed() {
    setup && box 'SELF Editor Setup - Error' Return && ended && nothing_written
}
case_word_open() {
    "$root/stubs/WINWORD" & word=$!
    for _ in $(seq 50); do [ "$(cat /proc/$word/comm)" = WINWORD ] && break; sleep 0.1; done
    setup && box 'SELF Editor Setup' Escape && box 'SELF Editor Setup' Return && ended &&
        nothing_written && kill -0 $word || return 1
    setup && warning=$(window 'SELF Editor Setup') && kill $word || return 1
    wait $word
    press "$warning" Return && installed "$HOME/$startup"
}
case_startup_cannot_be_created() {
    touch "$HOME/file" && "$root/stubs/WINWORD" --register && word_options "$HOME/file/startup" &&
        setup && box 'SELF Editor Setup - Error' Return && ended && nothing_written
}

for name in $(declare -F | awk '$3 ~ /^case_/ { print $3 }'); do
    dir=$(mktemp -d)
    mkdir "$dir/home"
    if (export HOME=$dir/home MONO_REGISTRY_PATH=$dir/registry
        trap 'kill ${app:-} ${word:-} 2>/dev/null; wait' EXIT; $name); then
        passed=$((passed + 1)); echo "ok $name"
    else
        failed=$((failed + 1)); echo "FAILED $name"
    fi
    rm -rf "$dir"
done
echo "$passed passed, $failed failed"
[ "$failed" -eq 0 ]

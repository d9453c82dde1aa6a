# Stand-in for a TV's Android commands (not Android's code): stubs/adb runs each command in /bin/sh after
# these functions, inside the TV's folder. Its plain text state:
#   props      getprop lines, key=value          features  pm list features lines
#   packages   name state versionCode versionName
#   settings   namespace key value               appops    package op mode
#   grants     package permission                home      home activities, the preferred last
#   resumed    the activity on screen            sdcard/   /sdcard

# _set FILE KEY [LINE]: drops the lines of KEY from FILE, then adds LINE.
_set() {
    { grep -v -e "^$2 " -e "^$2\$" "$1" 2>/dev/null; [ -z "$3" ] || echo "$3"; } > "$1.new"
    mv "$1.new" "$1"
}
_pkg() { grep "^$1 " packages; }
_on() { _pkg "$1" | grep -q "^[^ ]* enabled "; }
_state() {
    l=$(_pkg "$1") || { echo "Error: Unknown package: $1" >&2; return 1; }
    _set packages "$1" "$(echo "$l" | sed "s/ [^ ]*/ $2/")"
    echo "Package $1 new state: $2"
}

getprop() { v=$(sed -n "s/^$1=//p" props); echo "$v"; }

settings() {
    case $1 in
    get) v=$(sed -n "s/^$2 $3 //p" settings); echo "${v:-null}" ;;
    put) _set settings "$2 $3" "$2 $3 $4" ;;
    delete) _set settings "$2 $3" ;;
    esac
}

pm() {
    case $1 in
    list)
        [ "$2" = features ] && { cat features; return; }
        e=; [ "$3" = -e ] && e=enabled && shift
        while read -r p s rest; do [ "${e:-$s}" = "$s" ] && echo "package:$p"; done < packages | grep -F -- "$3" ;;
    disable-user) _state "$4" disabled-user ;;
    enable) _state "$2" enabled ;;
    grant) _pkg "$2" > /dev/null && _set grants "$2 $3" "$2 $3" ;;
    esac
}

appops() { [ "$1" = set ] && _pkg "$2" > /dev/null && _set appops "$2 $3" "$2 $3 $4"; }

cmd() {
    case $1 in
    appops) shift; appops "$@" ;;
    package) [ "$2" = set-home-activity ] && _pkg "${3%%/*}" > /dev/null && _set home "$3" "$3" && echo Success ;;
    esac
}

dumpsys() {
    case $1 in
    package) _pkg "$2" | while read -r p s code name; do echo "    versionCode=$code"; echo "    versionName=$name"; done ;;
    activity) echo "  mResumedActivity: ActivityRecord{7f1c u0 $(cat resumed) t1}" ;;
    esac
}

am() { [ "$1 $2" = "start -n" ] && _on "${3%%/*}" && echo "$3" > resumed && echo "Starting: Intent { cmp=$3 }"; }

# Key 3 is Home: the preferred home activity whose app is enabled comes up.
input() {
    [ "$1 $2" = "keyevent 3" ] || return 0
    a=
    while read -r h; do _on "${h%%/*}" && a=$h; done < home
    [ -z "$a" ] || echo "$a" > resumed
}

monkey() { _on "$2" && echo "Events injected: $3"; }

_push() { mkdir -p "$(dirname "$2")" && cp "$1" "$2" && echo "$1: 1 file pushed."; }

# The APK placeholders carry package=, versionCode= and versionName= lines.
_install() {
    p=$(sed -n 's/^package=//p' "$1" 2>/dev/null); code=$(sed -n 's/^versionCode=//p' "$1" 2>/dev/null)
    [ -n "$p" ] && [ -n "$code" ] || { echo "Failure [INSTALL_PARSE_FAILED_NOT_APK: $1]"; return 1; }
    old=$(_pkg "$p" | cut -d' ' -f3)
    [ -n "$old" ] && [ "$code" -lt "$old" ] && { echo "Failure [INSTALL_FAILED_VERSION_DOWNGRADE]"; return 1; }
    _set packages "$p" "$p enabled $code $(sed -n 's/^versionName=//p' "$1")"
    echo Success
}

_uninstall() {
    _pkg "$1" > /dev/null || { echo "Failure [DELETE_FAILED_INTERNAL_ERROR]"; return 1; }
    for f in packages appops grants; do _set $f "$1"; done
    rm -rf "sdcard/Android/data/$1" "sdcard/Android/media/$1"
    echo Success
}

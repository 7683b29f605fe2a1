# The installer's backend: copies the Korean patch files from payload/files into the game folder,
# backs up what it replaces, and registers Steam launch options that apply the files again each
# time the game is started; --restore undoes both. Steam and the game are neither started nor
# stopped: only their files are read and edited. Standard library only (it runs with -I).
import argparse
import filecmp
import glob
import json
import os
import re
import shutil
import subprocess
import sys

KEY_PATH = ["UserLocalConfigStore", "Software", "Valve", "Steam", "apps"]
TOKEN = re.compile(r'\s+|//[^\n]*|"((?:[^"\\]|\\.)*)"|([{}])')


def emit(event, message):
    print(json.dumps({"event": event, "message": message}, ensure_ascii=False), flush=True)


def patch_files(package):
    root = os.path.join(package, "payload", "files")
    for folder, _, names in os.walk(root):
        for name in sorted(names):
            path = os.path.join(folder, name)
            yield os.path.relpath(path, root), path


def copy(source, target):
    os.makedirs(os.path.dirname(target), exist_ok=True)
    shutil.copyfile(source, target)


def same(a, b):
    return os.path.isfile(b) and filecmp.cmp(a, b, shallow=False)


def install_files(game, package):
    ok = True
    for rel, patch in patch_files(package):
        target = os.path.join(game, rel)
        if same(patch, target):
            emit("progress", "이미 적용됨: " + rel)
            continue
        try:
            if os.path.isfile(target):
                copy(target, os.path.join(package, "backup", "files", rel))
            copy(patch, target)
            emit("progress", "적용: " + rel)
        except OSError as error:
            ok = False
            emit("progress", "적용 실패: %s (%s)" % (rel, error))
    return ok


def restore_files(game, package):
    ok = True
    for rel, patch in patch_files(package):
        target = os.path.join(game, rel)
        backup = os.path.join(package, "backup", "files", rel)
        try:
            if os.path.isfile(backup):
                copy(backup, target)
                os.remove(backup)
                emit("progress", "복구: " + rel)
            elif same(patch, target):
                os.remove(target)
                emit("progress", "삭제: " + rel)
        except OSError as error:
            ok = False
            emit("progress", "복구 실패: %s (%s)" % (rel, error))
    return ok


def parse_vdf(text):
    """Reads Steam's text KeyValues into lists of [key, value] pairs; a value is a nested list or
    a string still escaped as in the file, so what is not changed is written back as it was."""
    stack, pending = [[]], None
    position = 0
    while position < len(text):
        match = TOKEN.match(text, position)
        if not match:
            raise ValueError("Unexpected character at %d" % position)
        position = match.end()
        string, brace = match.group(1), match.group(2)
        if brace == "{":
            node = []
            stack[-1].append([pending, node])
            stack.append(node)
            pending = None
        elif brace == "}":
            stack.pop()
        elif string is not None and pending is None:
            pending = string
        elif string is not None:
            stack[-1].append([pending, string])
            pending = None
    return stack[0]


def write_vdf(node, depth=0):
    tabs = "\t" * depth
    lines = []
    for key, value in node:
        if isinstance(value, list):
            lines += [tabs + '"%s"' % key, tabs + "{", write_vdf(value, depth + 1) + tabs + "}"]
        else:
            lines.append(tabs + '"%s"\t\t"%s"' % (key, value))
    return "".join(line + "\n" for line in lines)


def unescape(value):
    return re.sub(r'\\([\\"])', r"\1", value)


def escape(value):
    return value.replace("\\", "\\\\").replace('"', '\\"')


def find(node, key):
    return next((pair for pair in node if unescape(pair[0]).lower() == key.lower()), None)


def section(node, key):
    pair = find(node, key)
    if pair is None or not isinstance(pair[1], list):
        pair = [escape(key), []]
        node.append(pair)
    return pair[1]


def read_vdf(path):
    with open(path, encoding="utf-8", errors="surrogateescape") as file:
        return parse_vdf(file.read())


def steam_configs(game):
    """Finds the app id and the users' localconfig.vdf files of a game in <Steam>/steamapps/common;
    emits what is missing and returns None then."""
    common = os.path.dirname(game)
    steamapps = os.path.dirname(common)
    if os.path.basename(common).lower() != "common" or os.path.basename(steamapps).lower() != "steamapps":
        emit("progress", "Steam 라이브러리(steamapps/common) 안의 게임 폴더가 아니어서 자동 유지 등록을 건너뜁니다.")
        return None
    appid = None
    for manifest in glob.glob(os.path.join(steamapps, "appmanifest_*.acf")):
        state = section(read_vdf(manifest), "AppState")
        installdir, found = find(state, "installdir"), find(state, "appid")
        if installdir and found and unescape(installdir[1]).lower() == os.path.basename(game).lower():
            appid = unescape(found[1])
    if appid is None:
        emit("progress", "게임의 Steam 앱 정보(appmanifest)를 찾지 못했습니다.")
        return None
    configs = sorted(glob.glob(os.path.join(os.path.dirname(steamapps), "userdata", "*", "config", "localconfig.vdf")))
    if not configs:
        emit("progress", "Steam 사용자 설정(localconfig.vdf)을 찾지 못했습니다.")
        return None
    return appid, configs


def keep_command(game, package):
    return subprocess.list2cmdline([
        os.path.join(package, "payload", "runtime", "python.exe"), "-I", "-B", "-X", "utf8",
        os.path.abspath(__file__), "--game-root", game, "--package-root", package, "--file-only"]) + " %command%"


def register(game, package, restoring):
    found = steam_configs(game)
    if found is None:
        return False
    appid, configs = found
    command = keep_command(game, package)
    saved_path = os.path.join(package, "backup", "launch_options.json")
    saved = {}
    if os.path.isfile(saved_path):
        with open(saved_path, encoding="utf-8") as file:
            saved = json.load(file)
    for config in configs:
        tree = read_vdf(config)
        app = tree
        for key in KEY_PATH + [appid]:
            app = section(app, key)
        pair = find(app, "LaunchOptions")
        current = None if pair is None else unescape(pair[1])
        if not restoring:
            if current != command:
                saved[config] = current
            if pair is None:
                pair = ["LaunchOptions", ""]
                app.append(pair)
            pair[1] = escape(command)
            emit("progress", "자동 유지 등록: " + config)
        elif current == command:
            previous = saved.get(config)
            if previous is None:
                app.remove(pair)
            else:
                pair[1] = escape(previous)
            emit("progress", "자동 유지 등록 해제: " + config)
        else:
            continue
        with open(config, "w", encoding="utf-8", errors="surrogateescape", newline="\n") as file:
            file.write(write_vdf(tree))
    if restoring:
        saved = {key: value for key, value in saved.items() if key not in configs}
    os.makedirs(os.path.dirname(saved_path), exist_ok=True)
    with open(saved_path, "w", encoding="utf-8") as file:
        json.dump(saved, file, ensure_ascii=False, indent=1)
    return True


def main():
    parser = argparse.ArgumentParser()
    parser.add_argument("--game-root", required=True)
    parser.add_argument("--package-root", required=True)
    parser.add_argument("--restore", action="store_true")
    parser.add_argument("--file-only", action="store_true")
    parser.add_argument("command", nargs=argparse.REMAINDER)
    args = parser.parse_args()
    game, package = os.path.abspath(args.game_root), os.path.abspath(args.package_root)
    if not os.path.isdir(game) or not any(patch_files(package)):
        emit("result", "게임 폴더 또는 한글패치 파일을 찾지 못했습니다. 아무것도 변경하지 않았습니다.")
        ok = None
    else:
        ok = (restore_files if args.restore else install_files)(game, package)
        if not args.file_only:
            ok = register(game, package, args.restore) and ok
    if args.command:
        # Started by Steam through the launch options: the game runs whether or not applying worked.
        sys.exit(subprocess.call(args.command))
    if ok is None:
        return 2
    emit("result", "완료되었습니다." if ok else "일부 작업이 남아 있습니다. 실행 기록을 확인해 주세요.")
    return 0 if ok else 1


if __name__ == "__main__":
    sys.exit(main())

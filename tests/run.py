#!/usr/bin/env python3
"""The launcher's tests: the built .exe under Mono, with stubs/ as the current directory, against the feed
stand-in, each test in a fresh copy of the output folder. Run it under xvfb-run -a."""
import ctypes, os, re, shutil, subprocess, sys, tempfile, time, urllib.request

ROOT = os.path.dirname(os.path.dirname(os.path.abspath(__file__)))
STUBS, BUILD = os.path.join(ROOT, 'stubs'), os.path.join(ROOT, 'src', 'bin', 'Debug', 'net48')
SETTINGS = 'Update-Eldcores.settings'
CLIENT = re.compile(r'Eldcores client Eldcores_DX\.exe started in .*/\.eldcores/releases/[0-9a-f]{64}\n')
results = []


def test(function):
    try:
        function(); results.append(True); print('PASS', function.__name__)
    except Exception as error:
        results.append(False); print('FAIL', function.__name__, repr(error))
    return function


def fresh(script=None):
    folder = os.path.join(tempfile.mkdtemp(), 'Eldcores')
    shutil.copytree(BUILD, folder, ignore=shutil.ignore_patterns('.eldcores'))
    if script is not None: write(os.path.join(folder, 'Update-Eldcores.ps1'), script)
    return folder


def feed(folder, address):
    write(os.path.join(folder, SETTINGS), 'FeedUrl=' + address + '\n')


def launcher(folder, *args, name='EldcoresLauncher.exe', wait=True):
    if name != 'EldcoresLauncher.exe': shutil.copy(os.path.join(folder, 'EldcoresLauncher.exe'), os.path.join(folder, name))
    process = subprocess.Popen(['mono', os.path.join(folder, name)] + list(args), cwd=STUBS, text=True,
                               stdout=subprocess.PIPE, stderr=subprocess.PIPE)
    if not wait: return process
    out, err = process.communicate(timeout=120)
    return process.returncode, out, err


def fails_with(folder, message):
    code, out, err = launcher(folder, '--verify-only')
    assert (code, out) == (1, '') and message in err, (code, out, err)


def read(path):
    return open(path).read() if os.path.exists(path) else ''


def write(path, text):
    with open(path, 'w') as file: file.write(text)


def downloads():
    return read(feed_log.name).count('GET /Eldcores.zip')


def windows():
    search = subprocess.run(['xdotool', 'search', '--maxdepth', '1', '--name', '^Eldcores$'], capture_output=True, text=True)
    return search.stdout.split()


def until(condition, seconds=60):
    end = time.time() + seconds
    while not condition():
        assert time.time() < end, 'timed out'
        time.sleep(0.2)


def served(address):
    try: return urllib.request.urlopen(address).status == 200
    except OSError: return False


def close(window):
    """Sends WM_DELETE_WINDOW, as a window manager's close button does (there is none under Xvfb)."""
    x11 = ctypes.CDLL('libX11.so.6')
    x11.XOpenDisplay.restype = ctypes.c_void_p
    x11.XInternAtom.restype = ctypes.c_ulong
    display = ctypes.c_void_p(x11.XOpenDisplay(None))
    event = (ctypes.c_long * 24)(33, 0, 1, 0, int(window), x11.XInternAtom(display, b'WM_PROTOCOLS', 0), 32,
                                  x11.XInternAtom(display, b'WM_DELETE_WINDOW', 0))
    x11.XSendEvent(display, ctypes.c_ulong(int(window)), 0, 0, event)
    x11.XCloseDisplay(display)


subprocess.run(['dotnet', 'build', os.path.join(ROOT, 'src', 'EldcoresLauncher.csproj')], check=True, stdout=subprocess.DEVNULL)
FEED = read(os.path.join(BUILD, SETTINGS)).strip().split('=', 1)[1]
feed_log = tempfile.NamedTemporaryFile('w+')
feed_server = subprocess.Popen([os.path.join(STUBS, 'feed.sh')], stdout=feed_log, stderr=feed_log)
until(lambda: served(FEED))


@test
def verify_only_updates_then_finds_the_release_up_to_date():
    folder = fresh()
    code, out, err = launcher(folder, '--verify-only')
    path = re.fullmatch(r'VERIFIED_EXECUTABLE=(.*/\.eldcores/releases/[0-9a-f]{64}/Eldcores_DX\.exe)\n', out)
    assert code == 0 and path and path.group(1).startswith(folder) and os.path.isfile(path.group(1)), (code, out, err)
    before = downloads()
    assert launcher(folder, '--verify-only') == (0, out, '') and downloads() == before


@test
def a_launcher_named_opengl_in_any_case_starts_the_opengl_client():
    code, out, err = launcher(fresh(), '--verify-only', name='Eldcores-opengl.exe')
    assert code == 0 and out.endswith('/Eldcores_OpenGL.exe\n'), (code, out, err)


@test
def a_package_whose_sha256_is_not_the_feeds_is_refused():
    latest = read(os.path.join(STUBS, 'feed', 'latest.json'))
    write(os.path.join(STUBS, 'feed', 'wrong.json'), re.sub('[0-9a-f]{64}', '0' * 64, latest))
    folder = fresh()
    feed(folder, FEED.replace('latest.json', 'wrong.json'))
    fails_with(folder, 'The client update could not finish. Please try again.')
    assert not os.path.exists(os.path.join(folder, '.eldcores', 'releases'))


@test
def a_missing_updater_script_is_reported():
    folder = fresh()
    os.remove(os.path.join(folder, 'Update-Eldcores.ps1'))
    fails_with(folder, 'Update-Eldcores.ps1 is missing.')


@test
def the_reported_release_folder_is_checked():
    release = 'Write-Output "VERIFIED_RELEASE=$PSScriptRoot/.eldcores/releases/%s"\n'
    fails_with(fresh(release % ('../' + 'a' * 64)), 'The updater returned an invalid client location.')
    fails_with(fresh(release % ('A' * 64)), 'The updater returned an invalid client location.')
    fails_with(fresh(release % ('a' * 64)), 'The verified client executable is missing.')


@test
def the_window_updates_and_starts_the_client():
    code, out, err = launcher(fresh())
    assert code == 0 and CLIENT.fullmatch(out), (code, out, err)


@test
def the_window_shows_a_failure_and_tries_again():
    folder = fresh()
    feed(folder, 'http://127.0.0.1:9/latest.json')
    process = launcher(folder, wait=False)
    until(lambda: len(windows()) == 2)
    # The key reaches the message box only once it is mapped under the pointer, so it is pressed until the box closes.
    until(lambda: subprocess.run(['xdotool', 'key', 'Return'], check=True) and len(windows()) == 1)
    feed(folder, FEED)
    subprocess.run(['xdotool', 'mousemove', '--window', windows()[0], '355', '134', 'click', '1'], check=True)
    out, err = process.communicate(timeout=60)
    assert process.returncode == 0 and CLIENT.fullmatch(out), (process.returncode, out, err)


@test
def closing_the_window_kills_the_updater_and_starts_no_client():
    script = read(os.path.join(BUILD, 'Update-Eldcores.ps1'))
    folder = fresh(script.replace('$ErrorActionPreference', '$PID | Set-Content "$PSScriptRoot/updater.pid"; Start-Sleep 10\n$ErrorActionPreference', 1))
    process = launcher(folder, wait=False)
    updater = lambda: read(os.path.join(folder, 'updater.pid')).strip()
    until(lambda: updater() and windows())
    close(windows()[0])
    out, err = process.communicate(timeout=8)
    assert out == '' and not os.path.exists('/proc/' + updater()), (out, err)


feed_server.terminate()
print('%d passed, %d failed' % (results.count(True), results.count(False)))
sys.exit(0 if all(results) else 1)

#!/usr/bin/env python3
"""Stand-in for a serial PenMount-type touch controller (the real panel cannot be had here).

It opens a pseudo-terminal, links it at the path given on the command line (set that path as
`touch_port` in AYARLAR) and writes 5-byte packets as the panel does: a status byte with the high
bit set (0x40 added while the finger is down), then X/128, X%128, Y/128, Y%128 (14-bit raw values).
Each raw point is "pressed" for --hold seconds (a packet every 10 ms), then released (one packet
without 0x40) and the next point follows. With no points given it plays the nine points of
TouchCalibForm's 3x3 grid (left-to-right, top-to-bottom) spread over 0..16383.

Mono 6.8 (Debian 12) cannot open a pty with System.IO.Ports on Linux >= 5.13 (TIOCMGET gives ENOTTY,
mono/mono#21203): start the program with the shim stubs/ptyioctl.c preloaded (see its top comment).
TouchProbeForm/TouchCaptureForm scan SerialPort.GetPortNames(), which lists /dev/ttyS*, /dev/ttyUSB*
and /dev/ttyACM* only: link at e.g. /dev/ttyUSB9 for them.

    python3 stubs/touchpanel.py /dev/ttyUSB9                      # 9 calibration points, 3 s each
    python3 stubs/touchpanel.py /dev/ttyUSB9 8192,8192 --hold 5 --loop
"""
import argparse
import fcntl
import os
import signal
import struct
import sys
import termios
import time
import tty

RAW_MAX = 16383
GRID = [1000, RAW_MAX // 2, RAW_MAX - 1000]
DEFAULT_POINTS = [(x, y) for y in GRID for x in GRID]


def packet(x, y, down):
    x = max(0, min(RAW_MAX, x))
    y = max(0, min(RAW_MAX, y))
    return bytes([0xC0 if down else 0x80, x >> 7, x & 0x7F, y >> 7, y & 0x7F])


def point(text):
    try:
        x, y = (int(v) for v in text.split(","))
    except ValueError:
        raise argparse.ArgumentTypeError("expected X,Y (raw 0..16383): %r" % text)
    return x, y


def main():
    ap = argparse.ArgumentParser(description="Serial PenMount-type touch panel stand-in (pty).")
    ap.add_argument("link", help="path of the symlink to create (set it as touch_port)")
    ap.add_argument("points", nargs="*", type=point, help="raw points X,Y (default: 3x3 grid)")
    ap.add_argument("--hold", type=float, default=3.0, help="seconds each point is held (default 3)")
    ap.add_argument("--delay", type=float, default=0.0, help="seconds to wait before the first point")
    ap.add_argument("--loop", action="store_true", help="repeat the points until stopped")
    args = ap.parse_args()
    points = args.points or DEFAULT_POINTS

    master, slave = os.openpty()
    tty.setraw(master)
    tty.setraw(slave)
    if os.path.islink(args.link):
        os.unlink(args.link)
    os.symlink(os.ttyname(slave), args.link)
    for sig in (signal.SIGTERM, signal.SIGINT, signal.SIGHUP):
        signal.signal(sig, lambda *_: sys.exit(0))
    print("touchpanel: %s -> %s, %d point(s), hold %.1f s" % (args.link, os.ttyname(slave), len(points), args.hold),
          flush=True)

    def send(data):
        # Nobody reading: keep at most ~50 packets queued, so a reader that opens later gets fresh data.
        queued = struct.unpack("i", fcntl.ioctl(slave, termios.FIONREAD, b"\0\0\0\0"))[0]
        if queued > 250:
            termios.tcflush(slave, termios.TCIFLUSH)
        os.write(master, data)

    try:
        time.sleep(args.delay)
        while True:
            for i, (x, y) in enumerate(points):
                print("touchpanel: point %d/%d raw X=%d Y=%d" % (i + 1, len(points), x, y), flush=True)
                end = time.monotonic() + args.hold
                while time.monotonic() < end:
                    send(packet(x, y, True))
                    time.sleep(0.01)
                send(packet(x, y, False))
            if not args.loop:
                break
    finally:
        try:
            os.unlink(args.link)
        except OSError:
            pass
        os.close(master)
        os.close(slave)


if __name__ == "__main__":
    main()

#!/usr/bin/env python3
# Stand-in for the sensor module, serving a pseudo-terminal, for tests and tries on Linux.
# Usage: python3 stubs/module.py LINK  (LINK becomes a symbolic link to the pseudo-terminal;
# open LINK as the serial port's name). It serves until it is ended.
import fcntl
import math
import os
import pty
import select
import struct
import sys
import termios
import time
import tty

ADDRESS = "01"
# name, displayed name, type code (1 bool, 2 int, 3 float, 4 string, 5 three ints, 6 three floats)
ITEMS = [("B", "Switch", 1), ("I", "Counter", 2), ("F", "Temperature", 3),
         ("S", "Label", 4), ("I3", "Position", 5), ("F3", "Acceleration", 6)]


def value(code, n):
    if code == 1:
        return "True" if n % 2 else "False"
    if code == 2:
        return str(n)
    if code == 3:
        return "%.2f" % ((n % 20 - 10) / 4)
    if code == 4:
        return "T%d" % n
    if code == 5:
        return "%d;%d;%d" % (n, -n, n * 2)
    return "%.3f;%.3f;%.3f" % (math.sin(n / 5), math.cos(n / 5), (n % 8 - 4) / 8)


def main():
    master, slave = pty.openpty()
    tty.setraw(slave)  # the slave stays open here, so the port can be closed and opened again
    os.set_blocking(master, False)
    link = sys.argv[1]
    if os.path.lexists(link):
        os.remove(link)
    os.symlink(os.ttyname(slave), link)
    print("module ready on " + link, flush=True)

    def queued():
        return struct.unpack("i", fcntl.ioctl(slave, termios.FIONREAD, b"\0\0\0\0"))[0]

    def send(packet):
        # Nothing is written while the program does not read, so a write never blocks.
        if queued() < 2048:
            try:
                os.write(master, packet.encode("ascii"))
            except BlockingIOError:
                pass

    def answer():
        nonlocal count
        count += 1
        send("[%s ANS %s]" % (ADDRESS, " ".join(
            "%s=0;%s" % (name, value(code, count)) for name, _, code in ITEMS)))

    count = 0
    display = 0
    streaming = False
    next_time = time.monotonic()
    buffer = ""
    while True:
        timeout = max(0.01, next_time - time.monotonic()) if streaming else None
        if select.select([master], [], [], timeout)[0]:
            try:
                buffer += os.read(master, 1024).decode("ascii", "replace")
            except OSError:
                time.sleep(0.05)
        while "]" in buffer:
            start = buffer.find("[")
            end = buffer.find("]")
            packet, buffer = buffer[start + 1:end] if 0 <= start < end else "", buffer[end + 1:]
            words = packet.split(" ")
            if len(words) < 2 or words[0] != ADDRESS or words[1] != "CMD":
                continue
            fields = dict(w.split("=", 1) for w in words[2:] if "=" in w)
            command = fields.get("C")
            if command == "1":
                streaming = False
                send("[%s INF %s]" % (ADDRESS, " ".join(
                    "%s=0;%s;%d" % item for item in ITEMS)))
            elif command == "2":
                streaming = not streaming
                next_time = time.monotonic()
            elif command == "0":
                answer()
            elif command == "3":
                display = int(fields.get("S", display))
        # A streamed packet waits until the program has read the one before it.
        if streaming and time.monotonic() >= next_time and queued() == 0:
            answer()
            next_time = time.monotonic() + 0.1


if __name__ == "__main__":
    main()

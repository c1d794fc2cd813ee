#!/usr/bin/env python3
"""Stand-in for the radio: a small HF transceiver on a pseudo-terminal, for running qrvCAT here.

It is not the real device. It keeps its own state (VFO A frequency, mode, transmit on/off, the
receive-audio switch) and answers the CAT commands qrvCAT sends, in the form its parsers read:
  ID;            -> ID020;
  FA; / FA<11>;  -> FA<11 digits>;  (set: no reply)
  MD; / MD<n>;   -> MD<n>;          (set: no reply)
  TX0; / RX;     transmit on / off  (no reply)
  UA0; UA1; UA2; receive audio off / on (speaker on) / on (speaker off)
An unknown command gets no reply. While receive audio is on it sends unsigned 8-bit mono samples
at 7825 per second in 'US' ... ';' bursts: a tone whose pitch follows the VFO frequency, plus
noise. After 'UA1;TX0;' the bytes that follow are transmit audio, counted until a ';'; a 'TX0;'
after another command is plain PTT.

Usage: python3 stubs/radio/radio.py   (prints the pty path to give qrvCAT as its CAT port)
"""
import fcntl
import math
import os
import pty
import random
import select
import signal
import struct
import sys
import termios
import time
import tty

RATE = 7825
BURST_SECONDS = 0.02
# Audio waits while this many bytes still wait for the app to read them, so replies are never
# queued behind a long backlog; samples due meanwhile are lost, as on an overrun serial link.
MAX_UNREAD = 256


class Radio:
    def __init__(self):
        self.frequency = 14_074_000
        self.mode = 2
        self.transmitting = False
        self.audio = 0
        self.tx_audio = False
        self.tx_bytes = 0
        self.command = bytearray()
        self.last_command = ""
        self.phase = 0.0
        self.sent_until = time.monotonic()

    def log(self, text):
        print(f"radio: {text}", flush=True)

    def pitch(self):
        """Audio pitch of the signal heard on this frequency: 300..3599 Hz, moving with the VFO."""
        return 300 + self.frequency % 3300

    def feed(self, data):
        replies = bytearray()
        for value in data:
            if self.tx_audio:
                if value == ord(";"):
                    self.tx_audio = False
                    self.log(f"TX audio ended after {self.tx_bytes} bytes")
                else:
                    self.tx_bytes += 1
                continue
            if value == ord(";"):
                command = self.command.decode("ascii", "replace").strip()
                replies += self.handle(command)
                self.last_command = command
                self.command.clear()
            elif 32 <= value <= 126:
                self.command.append(value)
                del self.command[:-64]
        return bytes(replies)

    def handle(self, cmd):
        if cmd == "ID":
            return b"ID020;"
        if cmd == "FA":
            return f"FA{self.frequency:011d};".encode()
        if cmd.startswith("FA") and len(cmd) == 13 and cmd[2:].isdigit():
            self.frequency = int(cmd[2:])
            self.log(f"frequency {self.frequency} Hz")
            return b""
        if cmd == "MD":
            return f"MD{self.mode};".encode()
        if cmd.startswith("MD") and len(cmd) == 3 and cmd[2] in "12345":
            self.mode = int(cmd[2])
            self.log(f"mode {self.mode}")
            return b""
        if cmd == "TX0" or cmd == "TX":
            self.transmitting = True
            if self.last_command == "UA1":  # UA1;TX0; starts transmit audio; TX0; alone is PTT
                self.tx_audio = True
                self.tx_bytes = 0
            self.log("transmit on" + (" (TX audio)" if self.tx_audio else ""))
            return b""
        if cmd == "RX":
            if self.transmitting:
                self.log("transmit off")
            self.transmitting = False
            return b""
        if cmd in ("UA0", "UA1", "UA2"):
            self.audio = int(cmd[2])
            self.sent_until = time.monotonic()
            self.log(f"receive audio {'off' if self.audio == 0 else 'on (UA%d)' % self.audio}")
            return b""
        return b""

    def audio_burst(self, unread):
        """The samples due since the last burst, framed as US...; (no ';' byte inside)."""
        if self.audio == 0 or self.transmitting:
            return b""
        now = time.monotonic()
        if unread > MAX_UNREAD:
            self.sent_until = max(self.sent_until, now - BURST_SECONDS)
            return b""
        count = int((now - self.sent_until) * RATE)
        if count <= 0:
            return b""
        self.sent_until += count / RATE
        count = min(count, RATE // 2)
        step = 2 * math.pi * self.pitch() / RATE
        samples = bytearray()
        for _ in range(count):
            value = 128 + 45 * math.sin(self.phase) + random.gauss(0, 6)
            self.phase = (self.phase + step) % (2 * math.pi)
            value = min(254, max(1, int(round(value))))
            samples.append(60 if value == ord(";") else value)
        return b"US" + bytes(samples) + b";"


def main():
    master, slave = pty.openpty()
    tty.setraw(slave)
    tty.setraw(master)
    path = os.ttyname(slave)
    print(path, flush=True)
    print(f"radio: stand-in transceiver on {path} (Ctrl-C to stop)", file=sys.stderr, flush=True)
    radio = Radio()
    running = True

    def stop(*_):
        nonlocal running
        running = False

    signal.signal(signal.SIGINT, stop)
    signal.signal(signal.SIGTERM, stop)
    while running:
        try:
            readable, _, _ = select.select([master], [], [], BURST_SECONDS)
        except InterruptedError:
            continue
        out = b""
        if readable:
            try:
                data = os.read(master, 4096)
            except OSError:
                data = b""  # nobody has the port open
            out += radio.feed(data)
        unread = struct.unpack("i", fcntl.ioctl(slave, termios.FIONREAD, b"\0\0\0\0"))[0]
        out += radio.audio_burst(unread)
        if out:
            try:
                os.write(master, out)
            except OSError:
                pass
    radio.log("stopped")
    os.close(master)
    os.close(slave)


if __name__ == "__main__":
    main()

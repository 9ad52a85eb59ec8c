#!/usr/bin/env python3
"""Stand-in for the test station's bench (python3, standard library only).

The program's devices are not attached here, so this serves them, sharing one state of stage and
light: the sensor, the reference meter, the motion controller, the current source, the lamp relay
and the room sensor on pseudo-terminals linked as /dev/ttyUSB-COM3 .. /dev/ttyUSB-COM8, the sensor
also over UDP (127.0.0.1:2000, replies to the sender at --udp-reply-port), and the web site over
HTTP (127.0.0.1:8089). The README names the protocol. It prints every line and request it serves.
"""
import argparse
import json
import math
import os
import pty
import queue
import re
import secrets
import signal
import socket
import sys
import termios
import threading
import time
import tty
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer

E0 = 1e-4            # W/cm2 at the calibration spot
SPOT_CM = 34.0       # distance of the calibration spot from the UV source
QTH = 5e-4           # W/cm2 the visible lamp adds at the meter
RESPONSIVITY = 1e-3  # A cm2/W of the sensor and the meter
METER_SPOT_MM = 117  # stage position that brings the meter to the spot
LOG_LENGTH = 250


def fmt(x):
    return "%.9g" % x


def log(text):
    print(text, flush=True)


def light(off_axis_deg, distance_cm):
    return E0 * max(0.0, math.cos(math.radians(off_axis_deg))) * (SPOT_CM / distance_cm) ** 2


def stored_baselines(device_id):
    """Two baselines, newest first, so that the program has to sort them by date."""
    lines = []
    for add_on, (date, peak) in enumerate([("2026-03-02 10:15:00", 2.0e-4), ("2026-02-01 09:30:00", 1.5e-4)], 1):
        samples = [peak * math.sin(math.pi * i / 249) for i in range(250)]
        lines += ["Add On,%d" % add_on, "Add On Name,Probe %s-%d" % (device_id, add_on), "Date," + date,
                  "Dose," + fmt(sum(samples) * 30 / 249), "Dose Time,30", "Peak Irr," + fmt(peak), "Temp,22.0"]
        lines += ["%d,%s" % (i, fmt(y)) for i, y in enumerate(samples)]
    return lines


class Bench:
    """The shared state and what each device answers: a list of reply lines, or None for a line
    it does not know."""

    def __init__(self):
        self.lock = threading.RLock()
        self.angle = 0.0        # deg; the meter faces the source at 0, the sensor at 180
        self.position = 0.0     # mm, 0 .. 1500
        self.qth_on = False
        self.source_on = False
        self.source_current = 0.0
        self.cal_factor = 1.05e-3
        self.dose_target = 0.0
        self.dose = 0.0
        self.dose_time = 0
        self.dose_all_time = 0.0
        self.dosing = False
        self.settings = {"irrthresholdlow": "0", "powerofftimer": "10", "thresholdpause": "2"}
        self.device_ids = {}
        self.baselines = {"1001": stored_baselines("1001"), "1002": stored_baselines("1002")}
        self.irradiance_log = []
        self.started = time.time()

    # light ------------------------------------------------------------------------------
    def sensor_irradiance(self):
        return light(self.angle - 180.0, SPOT_CM + self.position / 10.0)

    def sensor_current(self):
        if self.source_on:
            return abs(self.source_current)
        return self.sensor_irradiance() * RESPONSIVITY

    def meter_irradiance(self):
        irr = light(self.angle, SPOT_CM + (self.position - METER_SPOT_MM) / 10.0)
        return irr + (QTH if self.qth_on else 0.0)

    def tick(self):
        """Once a second: the sensor logs its irradiance and adds to a running dose."""
        with self.lock:
            irr = self.sensor_current() / self.cal_factor
            self.irradiance_log.append((int(time.time() - self.started), irr * 1e12))
            del self.irradiance_log[:-LOG_LENGTH]
            if self.dosing:
                self.dose += irr
                self.dose_time += 1
                self.dose_all_time += irr

    # devices ----------------------------------------------------------------------------
    def sensor(self, line):
        words = line.split()
        cmd, args = words[0], words[1:]
        with self.lock:
            irr = self.sensor_current() / self.cal_factor
            if cmd == "setconfig":
                return ["0"]
            if cmd in ("gi", "getinfo"):
                return ["**Start**", "FW=1046", "ModelID=001", "CalDate=2026-01-15", "UpdateSecs=1", "Rf=1000000",
                        "DoseTarget=" + fmt(self.dose_target * 1e12), "CalFactor=" + fmt(self.cal_factor * 1e12),
                        "DoseAllTime=" + fmt(self.dose_all_time * 1e12), "DoseTimeoutSecs=600", "**End**"]
            if cmd in ("gd", "getdata"):
                return ["**Start**", "Irr=" + fmt(irr * 1e12), "Dose=" + fmt(self.dose * 1e12),
                        "Time=%d" % self.dose_time, "Sat=0", "**End**"]
            if cmd == "gc":
                return [fmt(self.sensor_current() * 1e12)]
            if cmd == "getirr":
                return [fmt(irr * 1e12)]
            if cmd == "getserialno":
                return ["AP1001"]
            if cmd == "setdosetarget":
                self.dose_target = float(args[0])
                return ["0"]
            if cmd == "start":
                self.dosing, self.dose, self.dose_time = True, 0.0, 0
                return ["0"]
            if cmd == "stop":
                self.dosing = False
                return [fmt(self.dose * 1e12)]
            if cmd == "setcalfactorirr":
                applied = float(args[0])
                if applied <= 0:
                    return ["-1"]
                self.cal_factor = self.sensor_current() / applied
                return ["0"]
            if cmd == "getbaselines":
                return self.baselines.get(args[0], []) + ["END"]
            if cmd == "erasebaselines":
                self.baselines.pop(args[0], None)
                return ["0"]
            if cmd in ("setdeviceid", "setdeviceidtemp"):
                if not 1 <= int(args[0]) <= 20:
                    return ["-1"]
                self.device_ids[int(args[0])] = args[1]
                return ["0"]
            if cmd == "cleardeviceids":
                self.device_ids.clear()
                return ["0"]
            if cmd.startswith("set") and cmd[3:] in self.settings:
                self.settings[cmd[3:]] = " ".join(args)
                return ["0"]
            if cmd.startswith("get") and cmd[3:] in self.settings:
                return [self.settings[cmd[3:]]]
            if cmd == "getrawdata":
                return ["%d,%s" % (t, fmt(y)) for t, y in self.irradiance_log] + ["END"]
            if cmd == "getlogdata":
                return [str(len(self.irradiance_log)), "1", "1.0"] + \
                       ["%d,%s" % (i, fmt(y)) for i, (t, y) in enumerate(self.irradiance_log)]
            if cmd == "help":
                return ["**Start**", "gi getinfo gd getdata gc getirr getserialno setdosetarget start stop",
                        "setcalfactorirr getbaselines erasebaselines setdeviceid setdeviceidtemp cleardeviceids",
                        "setirrthresholdlow setpowerofftimer setthresholdpause getrawdata getlogdata", "**End**"]
        return None

    def meter(self, line):
        words = line.split()
        with self.lock:
            if words[0] == "usecalfactortemp":
                return ["0" if 1 <= int(words[1]) <= 20 else "-1"]
            if line == "gi":
                return [fmt(self.meter_irradiance())]
            if line == "gc":
                return [fmt(self.meter_irradiance() * RESPONSIVITY)]
        return None

    def motion(self, line):
        words = line.split()
        if len(words) == 4 and words[0] == "step" and words[1] in ("rotate", "linear"):
            sign = 1 if words[2] == "1" else -1
            with self.lock:
                if words[1] == "rotate":
                    self.angle = (self.angle + sign * int(words[3]) * 360.0 / 12800) % 360.0
                else:
                    self.position = min(1500.0, max(0.0, self.position + sign * int(words[3]) / 20.0))
            return ["0"]
        return None

    def current_source(self, line):
        words = line.split()
        with self.lock:
            if line == "*STB?":
                return ["0"]
            if words[0] == "CURR":
                self.source_current = float(words[1])
                return []
            if line in ("SOUT ON", "SOUT OFF"):
                self.source_on = line == "SOUT ON"
                return []
            if line in ("RESP1", "SHLD RETURN", "ISOL GROUND") or re.fullmatch(r"GAIN\d+", line):
                return []
        return None

    def relay(self, line):
        if line in ("relay on 0", "relay off 0"):
            with self.lock:
                self.qth_on = line == "relay on 0"
            return []
        return None

    def room_sensor(self, line):
        return ["22.5,41.0"] if line == "getdata" else None


class SerialDevice(threading.Thread):
    """One device on a pseudo-terminal. It answers the probe line "badcmd" only while the port is
    set to its own baud rate; every other line is served whatever the rate."""

    def __init__(self, com, baud, serve, answers_probe=True):
        super().__init__(daemon=True)
        self.name = "COM%d" % com
        self.baud = getattr(termios, "B%d" % baud)
        self.serve = serve
        self.answers_probe = answers_probe
        self.master, self.slave = pty.openpty()   # the slave stays open so the master never reads EOF
        tty.setraw(self.slave)
        self.link = "/dev/ttyUSB-" + self.name

    def attach(self):
        if os.path.lexists(self.link):
            os.remove(self.link)
        os.symlink(os.ttyname(self.slave), self.link)

    def detach(self):
        if os.path.islink(self.link):
            os.remove(self.link)

    def answer(self, line):
        if line == "badcmd":
            at_own_rate = termios.tcgetattr(self.master)[5] == self.baud
            return ["unknown command"] if self.answers_probe and at_own_rate else []
        try:
            replies = self.serve(line)
        except (ValueError, IndexError):
            replies = ["-1"]
        return ["unknown command"] if replies is None else replies

    def run(self):
        pending = b""
        while True:
            pending += os.read(self.master, 4096)
            *lines, pending = re.split(rb"[\r\n]", pending)
            for raw in lines:
                line = raw.decode("ascii", "replace").strip()
                if line:
                    replies = self.answer(line)
                    log("%s < %s  > %s" % (self.name, line, " | ".join(replies[:3]) + (" ..." if len(replies) > 3 else "")))
                    for reply in replies:
                        os.write(self.master, (reply + "\r\n").encode())


def serve_udp(bench, reply_port):
    """The sensor over WiFi: a command ends at "\\r" and may come in pieces; each reply line goes
    in its own datagram to the sender's address at reply_port, 300 ms after the command and
    100 ms apart (the info reply 400 ms apart, as the device sends it)."""
    sock = socket.socket(socket.AF_INET, socket.SOCK_DGRAM)
    sock.bind(("127.0.0.1", 2000))
    replies = queue.Queue()

    def send_replies():
        out = socket.socket(socket.AF_INET, socket.SOCK_DGRAM)
        while True:
            address, lines, due, gap = replies.get()
            time.sleep(max(0.0, due - time.time()))
            for line in lines:
                out.sendto((line + "\r\n").encode(), (address, reply_port))
                time.sleep(gap)

    def receive():
        pending = {}
        while True:
            data, (address, port) = sock.recvfrom(4096)
            text = pending.get(address, "") + data.decode("ascii", "replace")
            *commands, pending[address] = text.split("\r")
            for command in (c.strip() for c in commands):
                if command:
                    try:
                        lines = bench.sensor(command)
                    except (ValueError, IndexError):
                        lines = ["-1"]
                    lines = ["unknown command"] if lines is None else lines
                    log("UDP < %s  > %s" % (command, " | ".join(lines[:3])))
                    gap = 0.4 if command.split()[0] in ("gi", "getinfo") else 0.1
                    replies.put((address, lines, time.time() + 0.3, gap))

    threading.Thread(target=send_replies, daemon=True).start()
    threading.Thread(target=receive, daemon=True).start()


class Site(BaseHTTPRequestHandler):
    """The web site's REST API: the pages and media it keeps, and a token for each login."""
    pages = [{"id": 2, "slug": "calibration-reports", "title": {"rendered": "Calibration Reports"}}]
    media = [{"id": 7, "slug": "cal-cert", "source_url": "http://127.0.0.1:8089/wp-content/uploads/cal-cert.txt"}]

    def reply(self, status, body):
        data = json.dumps(body).encode()
        self.send_response(status)
        self.send_header("Content-Type", "application/json")
        self.send_header("Content-Length", str(len(data)))
        self.end_headers()
        self.wfile.write(data)

    def do_GET(self):
        log("HTTP GET " + self.path)
        path = self.path.split("?")[0]
        if path == "/wp-json/wp/v2/pages":
            self.reply(200, self.pages)
        elif path == "/wp-json/wp/v2/media":
            self.reply(200, self.media)
        else:
            self.reply(404, {"code": "rest_no_route"})

    def do_POST(self):
        log("HTTP POST " + self.path)
        self.rfile.read(int(self.headers.get("Content-Length", 0)))
        if self.path == "/wp-json/jwt-auth/v1/token":
            self.reply(200, {"token": secrets.token_hex(16)})
        else:
            self.reply(404, {"code": "rest_no_route"})

    def log_message(self, *args):
        pass


def main():
    parser = argparse.ArgumentParser(description=__doc__.splitlines()[0])
    parser.add_argument("--udp-reply-port", type=int, default=5005)
    args = parser.parse_args()

    bench = Bench()
    devices = [SerialDevice(3, 9600, bench.sensor), SerialDevice(4, 115200, bench.meter),
               SerialDevice(5, 57600, bench.motion), SerialDevice(6, 9600, bench.current_source, answers_probe=False),
               SerialDevice(7, 19200, bench.relay), SerialDevice(8, 38400, bench.room_sensor)]

    def stop(*_):
        for device in devices:
            device.detach()
        sys.exit(0)

    signal.signal(signal.SIGTERM, stop)
    signal.signal(signal.SIGINT, stop)
    serve_udp(bench, args.udp_reply_port)
    site = ThreadingHTTPServer(("127.0.0.1", 8089), Site)
    threading.Thread(target=site.serve_forever, daemon=True).start()
    for device in devices:
        device.start()
        device.attach()
    log("bench ready: " + " ".join(d.link for d in devices))
    while True:
        time.sleep(1)
        bench.tick()


if __name__ == "__main__":
    main()

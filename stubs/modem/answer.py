# The stand-in modem's side of the pseudo-terminal (started by stubs/modem/modem through socat):
# standard input and output are the line. Each command line ended by "\r" is logged to
# $MODEM_DIR/received.log and answered with "OK\r\n"; what `ring` writes to the $MODEM_DIR/ring
# FIFO is sent on the line as it is.
import os
import select

state = os.environ["MODEM_DIR"]
log = open(os.path.join(state, "received.log"), "ab", buffering=0)
ring = os.open(os.path.join(state, "ring"), os.O_RDWR | os.O_NONBLOCK)
pending = b""
while True:
    ready, _, _ = select.select([0, ring], [], [])
    if 0 in ready:
        data = os.read(0, 1024)
        if not data:
            break
        pending += data
        while b"\r" in pending:
            line, pending = pending.split(b"\r", 1)
            log.write(line.strip(b"\n") + b"\n")
            os.write(1, b"OK\r\n")
    if ring in ready:
        os.write(1, os.read(ring, 4096))

# Stand-in for a sound card's input: feeds a recording, as raw 32-bit float stereo at 44.1 kHz, into
# the FIFO that the ALSA file plugin (asoundrc beside this) reads as its capture device, at real-time
# pace, then silence until the program closes the device. ALSA's null device keeps no time itself.
# A close before the recording's end (PortAudio's device probe) waits for the next open.
# Use: python3 feed.py rec.wav /tmp/cw.fifo      (needs sox)
import subprocess, sys, time
wav, fifo = sys.argv[1], sys.argv[2]
data = subprocess.run(["sox", wav, "-r", "44100", "-c", "2", "-e", "floating-point", "-b", "32", "-t", "raw", "-"],
                      check=True, capture_output=True).stdout
rate = 44100 * 8; step = rate // 50; k = 0
while k < len(data):
    try:
        with open(fifo, "wb") as f:
            t0 = time.time() - k / rate
            while True:
                f.write(data[k:k + step] if k < len(data) else bytes(step)); f.flush(); k += step
                time.sleep(max(0, t0 + k / rate - time.time()))
    except BrokenPipeError:
        pass

#!/usr/bin/env python3
"""Writes a demo piece for the loopback stand-in (GUADIAN_LOOPBACK_WAV): 44.1 kHz 16-bit stereo.
  c-major: I-vi-IV-V in C major, one second a chord, 40 s.
Usage: python3 scripts/make_demo_wav.py OUT.wav
"""
import math
import struct
import sys
import wave

RATE = 44100
CHORD_SECONDS = 1.0
SECONDS = 40
# I, vi, IV, V as (bass root, triad) offsets from the tonic, in semitones.
PROGRESSION = [(0, (0, 4, 7)), (9, (9, 12, 16)), (5, (5, 9, 12)), (7, (7, 11, 14))]


def tone(buffer, start, midi, amplitude):
    frequency = 440.0 * 2 ** ((midi - 69) / 12.0)
    length = int(CHORD_SECONDS * RATE)
    for harmonic, weight in ((1, 1.0), (2, 0.5), (3, 0.25)):
        step = 2 * math.pi * frequency * harmonic / RATE
        for i in range(length):
            envelope = min(1.0, i / 400.0) * math.exp(-1.2 * i / RATE)
            buffer[start + i] += amplitude * weight * envelope * math.sin(step * i)


def main():
    path = sys.argv[1]
    samples = [0.0] * int(SECONDS * RATE)
    for index in range(int(SECONDS / CHORD_SECONDS)):
        bass, triad = PROGRESSION[index % 4]
        start = int(index * CHORD_SECONDS * RATE)
        tone(samples, start, 36 + bass % 12, 0.18)
        for note in triad:
            tone(samples, start, 60 + note % 12, 0.1)
    frames = bytearray()
    for value in samples:
        frames += struct.pack("<hh", *([int(max(-1.0, min(1.0, value)) * 32767)] * 2))
    with wave.open(path, "wb") as output:
        output.setnchannels(2)
        output.setsampwidth(2)
        output.setframerate(RATE)
        output.writeframes(bytes(frames))


if __name__ == "__main__":
    main()

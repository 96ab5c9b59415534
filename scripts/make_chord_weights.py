#!/usr/bin/env python3
"""Writes Updater/Resources/chords.bin, the key classifier that ChordRecognizer loads.

Layout (ChordRecognizer.LoadWeights/Classify): uint 827540551, int 49, int 48, then 2548 float32:
  [0, 2304)    W1[j * 48 + k]: input j (4 chroma blocks of 12, rotated so the candidate tonic is at 0)
               to hidden unit k; blocks: all frames low/high band, last two seconds low/high band
  [2304, 2352) hidden biases
  [2352, 2544) W2[k * 4 + o]: hidden k to output o = 0 major key, 1 minor key, 2 no key, 3 unused
  [2544, 2548) output biases
Each block is scaled to sum 6 by Classify. Hidden unit 2b (major) and 2b+1 (minor) correlate
block b with the zero-mean key profile of its mode; they stay near tanh's linear range, so a key's
logit is GAIN times the weighted correlation. ChordRecognizer adds a major key's probability to
its relative minor's to pick the scale, then takes the larger of the two as the key, so the two
modes need comparable logits: no prior favours either. The profiles are Temperley's (Kostka-Payne
corpus): the minor one weights the raised seventh (the leading tone of the dominant chord) above
the natural one and the third below the tonic, so a minor piece that sounds its leading tone is
read as minor, and a major piece whose window holds its vi chord stays major. The bands are
weighted 0.35 low / 0.65 high like ChordRecognizer's own key profile. Flat or silent chroma gives
every key the logit 0, below the constant no-key logit NO_KEY, so only tonal input names a key.
Usage: python3 scripts/make_chord_weights.py [output path]
"""
import os
import struct
import sys

MAJOR = [5.0, 2.0, 3.5, 2.0, 4.5, 4.0, 2.0, 4.5, 2.0, 3.5, 1.5, 4.0]
MINOR = [5.0, 2.0, 3.5, 4.5, 2.0, 4.0, 2.0, 4.5, 3.5, 2.0, 1.5, 4.0]
ALL = 0.9        # share of the all-frames blocks; the last two seconds get the rest
BLOCK_WEIGHTS = [ALL * 0.35, ALL * 0.65, (1 - ALL) * 0.35, (1 - ALL) * 0.65]
SCALE = 0.1      # hidden pre-activation per unit of correlation (keeps tanh near linear)
GAIN = 3.0       # logit per unit of weighted correlation
NO_KEY = 6.0     # constant logit of the no-key output


def zero_mean(profile):
    mean = sum(profile) / len(profile)
    return [value - mean for value in profile]


def build():
    w1 = [0.0] * (48 * 48)
    b1 = [0.0] * 48
    w2 = [0.0] * (48 * 4)
    b2 = [0.0, 0.0, NO_KEY, 0.0]
    for block in range(4):
        for mode, profile in enumerate((zero_mean(MAJOR), zero_mean(MINOR))):
            unit = 2 * block + mode
            for pitch in range(12):
                w1[(block * 12 + pitch) * 48 + unit] = SCALE * profile[pitch]
            w2[unit * 4 + mode] = GAIN * BLOCK_WEIGHTS[block] / SCALE
    return w1 + b1 + w2 + b2


def main():
    root = os.path.dirname(os.path.dirname(os.path.abspath(__file__)))
    path = sys.argv[1] if len(sys.argv) > 1 else os.path.join(root, "Updater", "Resources", "chords.bin")
    values = build()
    assert len(values) == 2548
    os.makedirs(os.path.dirname(os.path.abspath(path)), exist_ok=True)
    with open(path, "wb") as output:
        output.write(struct.pack("<Iii", 827540551, 49, 48))
        output.write(struct.pack("<2548f", *values))


if __name__ == "__main__":
    main()

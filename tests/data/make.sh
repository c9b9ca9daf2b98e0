#!/bin/sh
# Makes the test fixtures with Debian's sox, lame, vorbis-tools, opus-tools and python3.
set -e
cd "$(dirname "$0")"
python3 - <<'PY'
import zlib, struct, base64
def chunk(t, d): return struct.pack('>I', len(d)) + t + d + struct.pack('>I', zlib.crc32(t + d))
rows = b''.join(b'\0' + b'\xff\x00\x00' * 8 for _ in range(8))
png = b'\x89PNG\r\n\x1a\n' + chunk(b'IHDR', struct.pack('>IIBBBBB', 8, 8, 8, 2, 0, 0, 0)) + chunk(b'IDAT', zlib.compress(rows)) + chunk(b'IEND', b'')
open('cover.png', 'wb').write(png)
block = struct.pack('>II', 3, 9) + b'image/png' + struct.pack('>IIIIII', 0, 8, 8, 24, 0, len(png)) + png
open('picture.txt', 'w').write(base64.b64encode(block).decode())
open('picture-short.txt', 'w').write(base64.b64encode(block[:-20]).decode())
PY
sox -n -b 16 -r 44100 -c 2 tone.wav synth 3.5 sine 440 gain -6
lame --quiet -b 64 --resample 44.1 --tt "Tone Title" --tl "Tone Album" --tv "TPE2=Tone Band" --ti cover.png tone.wav tone.mp3
sox -n -b 16 -r 22050 -c 1 a.wav synth 1.5 sine 330 gain -6
sox -n -b 16 -r 22050 -c 1 b.wav synth 1.5 sine 550 gain -6
oggenc -Q -q 0 -a "Vorbis Band" -l "Vorbis Album" -t "First" -c "METADATA_BLOCK_PICTURE=$(cat picture.txt)" -o first.ogg a.wav
oggenc -Q -q 0 -a "Vorbis Band" -l "Vorbis Album" -t "Second" -o second.ogg b.wav
cat first.ogg second.ogg > chained.ogg
oggenc -Q -q 0 -t "Short Picture" -c "METADATA_BLOCK_PICTURE=$(cat picture-short.txt)" -o short-picture.ogg a.wav
opusenc --quiet --bitrate 16 --artist "Opus Band" --album "Opus Album" --title "Opus Title" --picture cover.png a.wav tone.opus
rm -f tone.wav a.wav b.wav second.ogg picture.txt picture-short.txt

"""Speaks the UTF-8 text on standard input into an MP3 file with the online Arabic voice.

Usage: speak.py OUTPUT.mp3 < text. Exits non-zero with the reason on standard error when it
can't.
"""
import asyncio
import sys

VOICE = "ar-SA-ZariyahNeural"
RATE = "-5%"


def main():
    if len(sys.argv) != 2:
        sys.stderr.write("usage: speak.py OUTPUT.mp3 < text\n")
        return 2
    try:
        import edge_tts
        text = sys.stdin.buffer.read().decode("utf-8")
        asyncio.run(edge_tts.Communicate(text, VOICE, rate=RATE).save(sys.argv[1]))
    except Exception as error:
        sys.stderr.write("%s: %s\n" % (type(error).__name__, error))
        return 1
    return 0


if __name__ == "__main__":
    sys.exit(main())

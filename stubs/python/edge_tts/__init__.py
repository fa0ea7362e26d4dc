"""Stand-in for the edge_tts package and Microsoft's online speech service, not the service:
Communicate.save writes an MP3 file whose length follows the text, and fails on empty text."""


class NoAudioReceived(Exception):
    pass


class Communicate:
    def __init__(self, text, voice, rate="+0%"):
        self.text, self.voice, self.rate = text, voice, rate

    async def save(self, audio_fname):
        if not self.text.strip():
            raise NoAudioReceived("No audio was received. Please verify that your parameters are correct.")
        # Silent MPEG-1 Layer III frames at 128 kbit/s and 44.1 kHz, four for each byte of text.
        frame = bytes([0xFF, 0xFB, 0x90, 0x64]) + bytes(413)
        with open(audio_fname, "wb") as audio:
            audio.write(frame * (4 * len(self.text.encode("utf-8"))))

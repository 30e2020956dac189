// Stand-in for the native decoder OkiAudio.dll, which can't be had here. Written from its one
// caller, MainForm.OkiAdpcm_dec: decodes the OKI ADPCM file (16-byte "Audi" header) that
// convertIcw2Wav writes and writes a mono 16-bit PCM WAV. Built as OkiAudio.so; App.config maps
// the DLL's decorated export to OkiDecode.
#include <cstdio>
#include <vector>

static const int steps[49] = {16, 17, 19, 21, 23, 25, 28, 31, 34, 37, 41, 45, 50, 55, 60, 66, 73,
	80, 88, 97, 107, 118, 130, 143, 157, 173, 190, 209, 230, 253, 279, 307, 337, 371, 408, 449, 494,
	544, 598, 658, 724, 796, 876, 963, 1060, 1166, 1282, 1411, 1552};
static const int indexAdjust[8] = {-1, -1, -1, -1, 2, 4, 6, 8};

static void put(std::FILE* f, unsigned long value, int bytes) {
	for (int i = 0; i < bytes; i++)
		std::fputc((value >> (8 * i)) & 0xFF, f);
}

extern "C" void OkiDecode(char* adpPath, char* wavPath) {
	std::FILE* in = std::fopen(adpPath, "rb");
	if (!in)
		return;
	unsigned char header[16] = {0};
	std::fread(header, 1, 16, in);
	int bits = header[7];
	unsigned long rate = (header[8] << 8) | header[9];
	unsigned long long length = 0;
	for (int i = 10; i < 16; i++)
		length = (length << 8) | header[i];
	std::vector<short> samples;
	int signal = 0, index = 0, c;
	while (length-- > 0 && (c = std::fgetc(in)) != EOF) {
		for (int shift = 8 - bits; shift >= 0; shift -= bits) {
			// A 2-bit code is the top two bits of a 4-bit one: sign and largest step.
			int code = ((c >> shift) & ((1 << bits) - 1)) << (4 - bits);
			int step = steps[index], diff = step >> 3;
			if (code & 4) diff += step;
			if (code & 2) diff += step >> 1;
			if (code & 1) diff += step >> 2;
			signal += (code & 8) ? -diff : diff;
			signal = signal < -2048 ? -2048 : signal > 2047 ? 2047 : signal;
			index += indexAdjust[code & 7];
			index = index < 0 ? 0 : index > 48 ? 48 : index;
			samples.push_back((short)(signal * 16));
		}
	}
	std::fclose(in);
	std::FILE* out = std::fopen(wavPath, "wb");
	if (!out)
		return;
	unsigned long dataSize = samples.size() * 2;
	std::fputs("RIFF", out);
	put(out, 36 + dataSize, 4);
	std::fputs("WAVEfmt ", out);
	put(out, 16, 4);
	put(out, 1, 2); // PCM
	put(out, 1, 2); // mono
	put(out, rate, 4);
	put(out, rate * 2, 4);
	put(out, 2, 2);
	put(out, 16, 2);
	std::fputs("data", out);
	put(out, dataSize, 4);
	for (short s : samples)
		put(out, (unsigned short)s, 2);
	std::fclose(out);
}

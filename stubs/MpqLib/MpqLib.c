/*
 * Stand-in for the native MpqLib that DotaMLT's MpqApi imports by ordinal (DotaMLT.dll.config maps
 * each ordinal to a name here). It reads and writes MPQ archives of format version 0 itself: hash and
 * block tables, encryption, and sectors stored plain or zlib-compressed. Other sector compressions,
 * single-unit files and wave compression are not supported.
 */
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <ctype.h>
#include <unistd.h>
#include <zlib.h>

typedef struct { char magic[4]; uint32_t headerSize, archiveSize; uint16_t version, shift;
	uint32_t hashOffset, blockOffset, hashCount, blockCount; } Header;
typedef struct { uint32_t a, b; uint16_t locale, platform; uint32_t block; } HashEntry;
typedef struct { uint32_t offset, csize, fsize, flags; } BlockEntry;
typedef struct { FILE *f; long base; int writable; uint32_t shift, hashCount, blockCount, dataEnd;
	HashEntry *hash; BlockEntry *block; } Archive;
typedef struct { unsigned char *data; uint32_t size, pos; } MpqFile;

enum { EMPTY = 0xFFFFFFFF, DELETED = 0xFFFFFFFE, EXISTS = 0x80000000, COMPRESS = 0x200,
	ENCRYPT = 0x10000, FIX_KEY = 0x20000, REPLACE = 0x1 };

static uint32_t crypt_table[0x500];

static void init_crypt(void)
{
	uint32_t seed = 0x00100001, a;
	if (crypt_table[0]) return;
	for (int i = 0; i < 0x100; i++)
		for (int j = 0; j < 5; j++) {
			seed = (seed * 125 + 3) % 0x2AAAAB;
			a = (seed & 0xFFFF) << 16;
			seed = (seed * 125 + 3) % 0x2AAAAB;
			crypt_table[i + j * 0x100] = a | (seed & 0xFFFF);
		}
}

static uint32_t hash(const char *s, uint32_t type)
{
	uint32_t s1 = 0x7FED7FED, s2 = 0xEEEEEEEE, c;
	init_crypt();
	for (; *s; s++) {
		c = toupper((unsigned char)*s);
		if (c == '/') c = '\\';
		s1 = crypt_table[type * 0x100 + c] ^ (s1 + s2);
		s2 = c + s1 + s2 + (s2 << 5) + 3;
	}
	return s1;
}

/* Encrypts or decrypts the whole u32 words of p in place; trailing bytes stay plain. */
static void crypt_words(unsigned char *p, size_t len, uint32_t key, int encrypt)
{
	uint32_t s = 0xEEEEEEEE, word, out;
	init_crypt();
	for (size_t i = 0; i + 4 <= len; i += 4) {
		memcpy(&word, p + i, 4);
		s += crypt_table[0x400 + (key & 0xFF)];
		out = word ^ (key + s);
		key = ((~key << 0x15) + 0x11111111) | (key >> 0x0B);
		s = (encrypt ? word : out) + s + (s << 5) + 3;
		memcpy(p + i, &out, 4);
	}
}

static uint32_t file_key(const char *name, const BlockEntry *b)
{
	const char *base = name;
	for (const char *p = name; *p; p++)
		if (*p == '\\' || *p == '/') base = p + 1;
	uint32_t key = hash(base, 3);
	return (b->flags & FIX_KEY) ? (key + b->offset) ^ b->fsize : key;
}

static int read_at(Archive *a, uint32_t offset, void *buf, uint32_t len)
{
	return fseek(a->f, a->base + offset, SEEK_SET) == 0 && fread(buf, 1, len, a->f) == len;
}

static int write_at(Archive *a, uint32_t offset, const void *buf, uint32_t len)
{
	return fseek(a->f, a->base + offset, SEEK_SET) == 0 && fwrite(buf, 1, len, a->f) == len;
}

static void *read_table(Archive *a, uint32_t offset, uint32_t count, const char *keyName)
{
	unsigned char *t = malloc(count * 16 + 16);
	if (!read_at(a, offset, t, count * 16)) memset(t, 0xFF, count * 16);
	crypt_words(t, count * 16, hash(keyName, 3), 0);
	return t;
}

static int write_table(Archive *a, uint32_t offset, const void *table, uint32_t count, const char *keyName)
{
	unsigned char *t = malloc(count * 16 + 16);
	memcpy(t, table, count * 16);
	crypt_words(t, count * 16, hash(keyName, 3), 1);
	int ok = write_at(a, offset, t, count * 16);
	free(t);
	return ok;
}

/* Writes the header and both tables after the data, so the file on disk is a whole archive. */
static int flush(Archive *a)
{
	uint32_t hashBytes = a->hashCount * 16;
	Header h = { "MPQ\x1A", 32, a->dataEnd + hashBytes + a->blockCount * 16, 0, (uint16_t)a->shift,
		a->dataEnd, a->dataEnd + hashBytes, a->hashCount, a->blockCount };
	return write_at(a, 0, &h, sizeof h) && write_table(a, h.hashOffset, a->hash, a->hashCount, "(hash table)")
		&& write_table(a, h.blockOffset, a->block, a->blockCount, "(block table)")
		&& fflush(a->f) == 0 && ftruncate(fileno(a->f), a->base + h.archiveSize) == 0;
}

static Archive *open_archive(const char *path, const char *mode)
{
	Header h;
	FILE *f = fopen(path, mode);
	if (!f) return NULL;
	for (long pos = 0; fseek(f, pos, SEEK_SET) == 0 && fread(&h, 1, sizeof h, f) == sizeof h; pos += 512) {
		if (memcmp(h.magic, "MPQ\x1A", 4)) continue;
		Archive *a = calloc(1, sizeof *a);
		a->f = f; a->base = pos; a->writable = mode[1] == '+'; a->shift = h.shift;
		a->hashCount = h.hashCount; a->blockCount = h.blockCount; a->dataEnd = 32;
		a->hash = read_table(a, h.hashOffset, h.hashCount, "(hash table)");
		a->block = read_table(a, h.blockOffset, h.blockCount, "(block table)");
		for (uint32_t i = 0; i < a->blockCount; i++)
			if (a->block[i].offset + a->block[i].csize > a->dataEnd) a->dataEnd = a->block[i].offset + a->block[i].csize;
		return a;
	}
	fclose(f);
	return NULL;
}

/* The hash table slot that holds name, or -1. */
static long find(Archive *a, const char *name)
{
	uint32_t mask = a->hashCount - 1, start = hash(name, 0) & mask, ha = hash(name, 1), hb = hash(name, 2);
	for (uint32_t i = 0; i < a->hashCount; i++) {
		HashEntry *e = &a->hash[(start + i) & mask];
		if (e->block == EMPTY) break;
		if (e->a == ha && e->b == hb && e->block < a->blockCount) return (start + i) & mask;
	}
	return -1;
}

static unsigned char *decode(Archive *a, const BlockEntry *b, uint32_t key)
{
	uint32_t ss = 512u << a->shift, n = (b->fsize + ss - 1) / ss, comp = b->flags & COMPRESS;
	unsigned char *raw = malloc(b->csize + 4), *out = malloc(b->fsize + 1);
	uint32_t *offsets = (uint32_t *)raw;
	int ok = read_at(a, b->offset, raw, b->csize) && (!comp || b->csize >= (n + 1) * 4);
	if (ok && comp && (b->flags & ENCRYPT)) crypt_words(raw, (n + 1) * 4, key - 1, 0);
	for (uint32_t i = 0; ok && i < n; i++) {
		uint32_t want = b->fsize - i * ss < ss ? b->fsize - i * ss : ss;
		uint32_t start = comp ? offsets[i] : i * ss, len = comp ? offsets[i + 1] - start : want;
		unsigned char *p = raw + start;
		if (!(ok = start <= b->csize && len <= b->csize - start && len <= want)) break;
		if (b->flags & ENCRYPT) crypt_words(p, len, key + i, 0);
		uLongf got = want;
		if (len == want) memcpy(out + i * ss, p, want);
		else ok = len > 1 && p[0] == 2 && uncompress(out + i * ss, &got, p + 1, len - 1) == Z_OK && got == want;
	}
	free(raw);
	if (!ok) { free(out); return NULL; }
	return out;
}

static unsigned char *encode(Archive *a, const unsigned char *buf, uint32_t len, uint32_t flags, uint32_t key, uint32_t *outLen)
{
	uint32_t ss = 512u << a->shift, n = (len + ss - 1) / ss, pos = (flags & COMPRESS) ? (n + 1) * 4 : 0;
	unsigned char *out = malloc(pos + len + 4), *tmp = malloc(compressBound(ss));
	uint32_t *offsets = (uint32_t *)out;
	for (uint32_t i = 0; i < n; i++) {
		uint32_t want = len - i * ss < ss ? len - i * ss : ss, stored = want;
		uLongf clen = compressBound(ss);
		unsigned char *dst = out + pos;
		if ((flags & COMPRESS) && compress2(tmp, &clen, buf + i * ss, want, 9) == Z_OK && clen + 1 < want) {
			dst[0] = 2;
			memcpy(dst + 1, tmp, clen);
			stored = clen + 1;
		} else memcpy(dst, buf + i * ss, want);
		if (flags & ENCRYPT) crypt_words(dst, stored, key + i, 1);
		if (flags & COMPRESS) offsets[i] = pos;
		pos += stored;
	}
	if (flags & COMPRESS) {
		offsets[n] = pos;
		if (flags & ENCRYPT) crypt_words(out, (n + 1) * 4, key - 1, 1);
	}
	free(tmp);
	*outLen = pos;
	return out;
}

int MpqOpenArchive(const char *name, uint32_t priority, uint32_t flags, Archive **handle, int noListFile)
{
	return (*handle = open_archive(name, "rb")) != NULL;
}

int MpqCreateArchive(const char *name, uint32_t disposition, uint32_t hashTableSize, Archive **handle, uint32_t blockSize, int noListFile)
{
	Archive *a = open_archive(name, "r+b");
	FILE *f;
	if (!a && (f = fopen(name, "w+b"))) {
		a = calloc(1, sizeof *a);
		a->f = f; a->writable = 1; a->shift = blockSize; a->dataEnd = 32;
		for (a->hashCount = 1; a->hashCount < hashTableSize; a->hashCount <<= 1);
		a->hash = malloc(a->hashCount * 16);
		memset(a->hash, 0xFF, a->hashCount * 16);
		a->block = malloc(16);
		if (!flush(a)) { fclose(f); free(a->hash); free(a->block); free(a); a = NULL; }
	}
	return (*handle = a) != NULL;
}

int MpqCloseArchive(Archive *a)
{
	if (!a) return 0;
	fclose(a->f);
	free(a->hash);
	free(a->block);
	free(a);
	return 1;
}

int MpqHasFile(Archive *a, const char *name)
{
	return a && find(a, name) >= 0;
}

int MpqOpenFile(Archive *a, const char *name, uint32_t flags, MpqFile **handle)
{
	long slot = a ? find(a, name) : -1;
	BlockEntry *b = slot >= 0 ? &a->block[a->hash[slot].block] : NULL;
	unsigned char *data = b ? decode(a, b, file_key(name, b)) : NULL;
	*handle = NULL;
	if (!data) return 0;
	*handle = calloc(1, sizeof **handle);
	(*handle)->data = data;
	(*handle)->size = b->fsize;
	return 1;
}

uint32_t MpqGetFileSize(MpqFile *f, int32_t *high)
{
	if (high) *high = 0;
	return f ? f->size : 0;
}

uint32_t MpqGetFileInfo(Archive *a, uint32_t type)
{
	if (!a) return 0;
	return type == 5 ? a->hashCount : type == 6 ? 512u << a->shift : 0;
}

int MpqReadFile(MpqFile *f, unsigned char *buf, uint32_t toRead, uint32_t *read, void *unused)
{
	uint32_t n = 0;
	if (f) {
		n = f->size - f->pos < toRead ? f->size - f->pos : toRead;
		memcpy(buf, f->data + f->pos, n);
		f->pos += n;
	}
	if (read) *read = n;
	return f != NULL;
}

int MpqCloseFile(MpqFile *f)
{
	if (!f) return 0;
	free(f->data);
	free(f);
	return 1;
}

int MpqAddBuffer(Archive *a, const unsigned char *buf, uint32_t len, const char *name, uint32_t flags,
	int isWave, uint32_t waveQuality, int *replaced)
{
	if (replaced) *replaced = 0;
	if (!a || !a->writable) return 0;
	long slot = find(a, name);
	int existed = slot >= 0;
	if (existed && !(flags & REPLACE)) return 0;
	uint32_t mask = a->hashCount - 1, start = hash(name, 0) & mask;
	for (uint32_t i = 0; !existed && i < a->hashCount; i++)
		if (a->hash[(start + i) & mask].block >= DELETED) { slot = (start + i) & mask; break; }
	if (slot < 0) return 0;
	uint32_t index = existed ? a->hash[slot].block : a->blockCount, storedLen;
	if (!existed) a->block = realloc(a->block, ++a->blockCount * 16);
	BlockEntry *b = &a->block[index];
	b->offset = a->dataEnd; b->fsize = len; b->flags = EXISTS | (flags & (COMPRESS | ENCRYPT));
	unsigned char *stored = encode(a, buf, len, b->flags, file_key(name, b), &storedLen);
	b->csize = storedLen;
	HashEntry e = { hash(name, 1), hash(name, 2), 0, 0, index };
	a->hash[slot] = e;
	int ok = write_at(a, a->dataEnd, stored, storedLen);
	free(stored);
	a->dataEnd += storedLen;
	if (replaced) *replaced = existed;
	return ok && flush(a);
}

int MpqAddFile(Archive *a, const char *srcFile, const char *name, uint32_t flags, void *unused)
{
	FILE *f = fopen(srcFile, "rb");
	if (!f) return 0;
	fseek(f, 0, SEEK_END);
	long len = ftell(f);
	unsigned char *buf = malloc(len + 1);
	int replaced, ok = fseek(f, 0, SEEK_SET) == 0 && fread(buf, 1, len, f) == (size_t)len
		&& MpqAddBuffer(a, buf, (uint32_t)len, name, flags, 0, 0, &replaced);
	fclose(f);
	free(buf);
	return ok;
}

int MpqRemoveFile(Archive *a, const char *name)
{
	long slot = a && a->writable ? find(a, name) : -1;
	if (slot < 0) return 0;
	memset(&a->block[a->hash[slot].block], 0, 16);
	a->hash[slot].block = DELETED;
	return flush(a);
}

/* Moves the data of every file still in the hash table together, dropping removed and replaced space. */
int MpqLibCompactArchive(Archive *a)
{
	if (!a || !a->writable) return 0;
	BlockEntry *blocks = malloc(a->blockCount * 16 + 16);
	unsigned char *data = malloc(a->dataEnd);
	uint32_t count = 0, end = 32;
	int ok = 1;
	for (uint32_t i = 0; ok && i < a->hashCount; i++) {
		HashEntry *e = &a->hash[i];
		if (e->block >= a->blockCount) continue;
		blocks[count] = a->block[e->block];
		ok = read_at(a, blocks[count].offset, data + end, blocks[count].csize);
		blocks[count].offset = end;
		end += blocks[count].csize;
		e->block = count++;
	}
	ok = ok && write_at(a, 32, data + 32, end - 32);
	free(data);
	free(a->block);
	a->block = blocks; a->blockCount = count; a->dataEnd = end;
	return ok && flush(a);
}

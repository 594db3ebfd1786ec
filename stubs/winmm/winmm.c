/*
 * Stand-in for the Windows multimedia library's PlaySound (winmm.dll) on Linux.
 *
 * It plays nothing: it writes the WAV it is asked to play to the file that the environment
 * variable WINMM_PLAYSOUND_FILE names (default ${TMPDIR:-/tmp}/winmm-playsound.wav), replacing
 * the last one, so the desktop's alert and preview sounds can be checked or played here.
 * Answers the calls the desktop's FirewallAlertSoundService makes: PlaySound with SND_MEMORY (a
 * RIFF/WAVE image in memory) or SND_FILENAME (a path, UTF-8); a NULL sound stops nothing and
 * succeeds. Returns FALSE for what is not a RIFF/WAVE sound, as Windows does.
 * Built by stubs/winmm/winmm.targets when not on Windows.
 */
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <unistd.h>

#define SND_MEMORY 0x0004
#define SND_FILENAME 0x00020000

static int is_wave(const unsigned char *p, size_t len)
{
    return len >= 12 && memcmp(p, "RIFF", 4) == 0 && memcmp(p + 8, "WAVE", 4) == 0;
}

static int write_sound(const unsigned char *data, size_t len)
{
    const char *out = getenv("WINMM_PLAYSOUND_FILE");
    char fallback[4096], tmp[4200];
    if (out == NULL || *out == '\0')
    {
        const char *dir = getenv("TMPDIR");
        snprintf(fallback, sizeof fallback, "%s/winmm-playsound.wav", dir && *dir ? dir : "/tmp");
        out = fallback;
    }
    /* Written beside and renamed, so a reader never sees half a sound. */
    snprintf(tmp, sizeof tmp, "%s.%d.tmp", out, (int)getpid());
    FILE *f = fopen(tmp, "wb");
    if (f == NULL) return 0;
    int ok = fwrite(data, 1, len, f) == len;
    ok = (fclose(f) == 0) && ok;
    if (ok && rename(tmp, out) == 0) return 1;
    unlink(tmp);
    return 0;
}

int PlaySound(const char *sound, void *hmod, uint32_t flags)
{
    (void)hmod;
    if (sound == NULL) return 1;

    if (flags & SND_MEMORY)
    {
        const unsigned char *p = (const unsigned char *)sound;
        if (!is_wave(p, 12)) return 0;
        uint32_t riff = p[4] | (p[5] << 8) | (p[6] << 16) | ((uint32_t)p[7] << 24);
        return write_sound(p, (size_t)riff + 8);
    }

    if (flags & SND_FILENAME)
    {
        FILE *f = fopen(sound, "rb");
        if (f == NULL) return 0;
        unsigned char *buf = NULL;
        size_t len = 0, cap = 0, n;
        do
        {
            if (len == cap)
            {
                unsigned char *grown = realloc(buf, cap = cap ? cap * 2 : 65536);
                if (grown == NULL) { free(buf); fclose(f); return 0; }
                buf = grown;
            }
            n = fread(buf + len, 1, cap - len, f);
            len += n;
        } while (n > 0);
        fclose(f);
        int ok = is_wave(buf, len) && write_sound(buf, len);
        free(buf);
        return ok;
    }

    /* System sound aliases have no sounds here. */
    return 0;
}

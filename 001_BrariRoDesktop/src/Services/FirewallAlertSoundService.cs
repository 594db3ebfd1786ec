/*
 * Plays a configurable alert sound for the whole process. The chosen id is read from settings.json
 * on first use, changed through ActiveSoundId, and written back into that same file with its other
 * keys kept. Playback turns an id into either one of four sine tones, built in memory as 44.1 kHz
 * 16-bit mono WAV data, or a .wav file copied into the sounds folder. It then hands that sound to
 * the Windows PlaySound function, which plays it asynchronously. Each built-in buffer is made
 * once, copied into a pinned array and cached in a field for later plays. Import checks a file
 * before copying it in, selecting it and playing it.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text.Json;

namespace BrariRo.Desktop.Services;

/// <summary>
/// Manages high-urgency warning sounds played when native firewall warnings
/// or critical traffic divergences are reported, synchronized with settings.json.
///
/// Synthesizes PCM audio profiles directly in memory and plays them via winmm.dll.
/// </summary>
public sealed class FirewallAlertSoundService
{
    /// <summary>
    /// These sound ids are stored in settings under firewall_alert_sound, and PlaySoundById matches
    /// them ignoring case.
    /// </summary>
    public const string SoundPiercingAlarm = "PiercingAlarm";
    public const string SoundStaccatoWarning = "StaccatoWarning";
    public const string SoundHighChime = "HighChime";
    public const string SoundDeepPulse = "DeepPulse";
    /// <summary>
    /// With this id selected, PlaySoundById returns without playing anything; ToggleMute switches
    /// between it and the piercing alarm.
    /// </summary>
    public const string SoundMuted = "Muted";
    /// <summary>
    /// An id made of this prefix plus a file name, such as "custom:alert.wav", plays that file from
    /// SoundsDirectory; if the file is gone, the piercing alarm plays instead.
    /// </summary>
    public const string CustomPrefix = "custom:";
    /// <summary>
    /// Caps both the list returned by GetCustomSoundFiles and the number of distinct files
    /// ImportCustomSound will add.
    /// </summary>
    public const int MaxCustomSounds = 5;
    /// <summary>
    /// 10 × 1024 × 1024 = 10,485,760 bytes; a file of exactly that size is still accepted because
    /// the check is strictly greater-than.
    /// </summary>
    public const long MaxFileSizeBytes = 10 * 1024 * 1024; // 10 MB

    /// <summary>
    /// Lazy&lt;T&gt; in its default mode builds the single instance once, even when several threads
    /// reach Instance together, and only on first access, which is also when the stored preference
    /// is loaded.
    /// </summary>
    private static readonly Lazy<FirewallAlertSoundService> _lazy =
        new(() => new FirewallAlertSoundService());

    public static FirewallAlertSoundService Instance => _lazy.Value;

    /// <summary>
    /// Settings file in the roaming AppData folder; only the firewall_alert_sound key is set here,
    /// and the rest is carried through on save.
    /// </summary>
    private static readonly string SettingsPath = System.IO.Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
        "BrariRo", "settings.json");

    /// <summary>
    /// Imported .wav files are copied here, and custom ids are looked up only in this folder.
    /// </summary>
    public static readonly string SoundsDirectory = System.IO.Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
        "BrariRo", "sounds");

    /// <summary>
    /// Kept as the id when settings.json is missing or unreadable, or holds a blank value.
    /// </summary>
    private string _activeSoundId = SoundPiercingAlarm;
    /// <summary>
    /// Each cache stays null until its sound is first played, then holds the pinned WAV bytes for
    /// the rest of the process.
    /// </summary>
    private byte[]? _cachedPiercingWav;
    private byte[]? _cachedStaccatoWav;
    private byte[]? _cachedHighChimeWav;
    private byte[]? _cachedDeepPulseWav;

    /// <summary>
    /// Raised after the new id has been saved, with that id as argument; LoadPreference does not
    /// raise it.
    /// </summary>
    public event EventHandler<string>? SoundChanged;

    public string ActiveSoundId
    {
        get => _activeSoundId;
        set
        {
            // The comparison is ordinal and case-sensitive, so assigning the same id does nothing,
            // while a different casing of it is saved and reported again.
            if (_activeSoundId != value)
            {
                _activeSoundId = value;
                SavePreference();
                SoundChanged?.Invoke(this, value);
            }
        }
    }

    /// <summary>
    /// Case-sensitive here, while PlaySoundById treats any casing of Muted as silent.
    /// </summary>
    public bool IsMuted => ActiveSoundId == SoundMuted;

    public string ActiveSoundDisplayName
    {
        get
        {
            if (ActiveSoundId == SoundMuted) return "Mute (Silent)";
            if (ActiveSoundId == SoundPiercingAlarm) return "Piercing Alarm (Default)";
            // The System* ids are accepted as aliases and shown under the name of the built-in
            // sound they play.
            if (ActiveSoundId == SoundStaccatoWarning || ActiveSoundId == "SystemExclamation") return "Staccato Warning";
            if (ActiveSoundId == SoundHighChime || ActiveSoundId == "SystemChime") return "High Chime (Radar Ping)";
            if (ActiveSoundId == SoundDeepPulse || ActiveSoundId == "SystemBeep") return "Deep Alert Pulse";
            // For custom ids the prefix is matched ignoring case and cut off, e.g.
            // "custom:beep.wav" is shown as "Custom: beep.wav".
            if (ActiveSoundId.StartsWith(CustomPrefix, StringComparison.OrdinalIgnoreCase))
                return "Custom: " + ActiveSoundId[CustomPrefix.Length..];
            // Any other id is shown exactly as stored.
            return ActiveSoundId;
        }
    }

    private FirewallAlertSoundService()
    {
        // A failure to create the folder is ignored; ImportCustomSound and OpenSoundsFolder create
        // it again before use.
        try { Directory.CreateDirectory(SoundsDirectory); } catch { }
        // Sets the field directly, so startup neither rewrites settings.json nor raises
        // SoundChanged.
        LoadPreference();
    }

    /// <summary>
    /// Plays the configured firewall alert sound.
    /// Skips playback when set to Muted.
    /// </summary>
    public void PlayAlertSound()
    {
        PlaySoundById(ActiveSoundId);
    }

    /// <summary>
    /// Plays the specified sound preset immediately as a preview.
    /// </summary>
    public void TestSound(string soundId)
    {
        // Plays any id, including one not selected, without changing ActiveSoundId or the saved
        // setting.
        PlaySoundById(soundId);
    }

    // ─── winmm.dll Native Sound Hooks ────────────────────────────────────────

    [DllImport("winmm.dll", EntryPoint = "PlaySound", CharSet = CharSet.Auto, SetLastError = true)]
    private static extern bool PlaySoundFile(string pszSound, IntPtr hmod, SoundFlags fdwSound);

    /// <summary>
    /// The byte array is passed straight to PlaySound with SND_MEMORY; the cached arrays are pinned
    /// and held in fields, so with SND_ASYNC the buffer stays in place after the call returns.
    /// </summary>
    [DllImport("winmm.dll", EntryPoint = "PlaySound", CharSet = CharSet.Auto, SetLastError = true)]
    private static extern bool PlaySoundMemory(byte[] ptrToSound, IntPtr hmod, SoundFlags fdwSound);

    /// <summary>
    /// These are the Win32 PlaySound flag values; SND_SYNC is zero, so it applies whenever
    /// SND_ASYNC is absent.
    /// </summary>
    [Flags]
    private enum SoundFlags
    {
        SND_SYNC = 0x0000,
        SND_ASYNC = 0x0001,
        SND_NODEFAULT = 0x0002,
        SND_MEMORY = 0x0004,
        SND_FILENAME = 0x00020000
    }

    // ─── Sound Generation and Playback Engines ──────────────────────────────

    private void PlaySoundById(string soundId)
    {
        try
        {
            // Checked first, so a muted id plays nothing, not even the fallback.
            if (string.Equals(soundId, SoundMuted, StringComparison.OrdinalIgnoreCase))
                return;

            // 1. Built-in Piercing Siren (Default)
            if (string.Equals(soundId, SoundPiercingAlarm, StringComparison.OrdinalIgnoreCase))
            {
                // ??= runs the generator and the copy only while the field is null; later plays
                // reuse the same array.
                _cachedPiercingWav ??= PinnedCopy(GeneratePiercingWav());
                // SND_ASYNC returns at once, and SND_NODEFAULT stops Windows from playing its
                // default sound in its place if the data cannot be played.
                PlaySoundMemory(_cachedPiercingWav,
                    IntPtr.Zero,
                    SoundFlags.SND_ASYNC | SoundFlags.SND_NODEFAULT | SoundFlags.SND_MEMORY);
                return;
            }

            // 2. Staccato Warning (fast triple-pip)
            if (string.Equals(soundId, SoundStaccatoWarning, StringComparison.OrdinalIgnoreCase) ||
                string.Equals(soundId, "SystemExclamation", StringComparison.OrdinalIgnoreCase))
            {
                _cachedStaccatoWav ??= PinnedCopy(GenerateStaccatoWav());
                PlaySoundMemory(_cachedStaccatoWav,
                    IntPtr.Zero,
                    SoundFlags.SND_ASYNC | SoundFlags.SND_NODEFAULT | SoundFlags.SND_MEMORY);
                return;
            }

            // 3. High Radar Ping Chime
            if (string.Equals(soundId, SoundHighChime, StringComparison.OrdinalIgnoreCase) ||
                string.Equals(soundId, "SystemChime", StringComparison.OrdinalIgnoreCase))
            {
                _cachedHighChimeWav ??= PinnedCopy(GenerateHighChimeWav());
                PlaySoundMemory(_cachedHighChimeWav,
                    IntPtr.Zero,
                    SoundFlags.SND_ASYNC | SoundFlags.SND_NODEFAULT | SoundFlags.SND_MEMORY);
                return;
            }

            // 4. Deep Alert Pulse
            if (string.Equals(soundId, SoundDeepPulse, StringComparison.OrdinalIgnoreCase) ||
                string.Equals(soundId, "SystemBeep", StringComparison.OrdinalIgnoreCase))
            {
                _cachedDeepPulseWav ??= PinnedCopy(GenerateDeepPulseWav());
                PlaySoundMemory(_cachedDeepPulseWav,
                    IntPtr.Zero,
                    SoundFlags.SND_ASYNC | SoundFlags.SND_NODEFAULT | SoundFlags.SND_MEMORY);
                return;
            }

            // 5. Custom Files in Sounds Directory
            if (soundId.StartsWith(CustomPrefix, StringComparison.OrdinalIgnoreCase))
            {
                // The file name is everything after the prefix, joined to SoundsDirectory.
                var fileName = soundId[CustomPrefix.Length..];
                var fullPath = Path.Combine(SoundsDirectory, fileName);
                // A missing file raises no error: control leaves this branch and reaches the
                // piercing-alarm fallback below.
                if (File.Exists(fullPath))
                {
                    PlaySoundFile(fullPath,
                        IntPtr.Zero,
                        SoundFlags.SND_ASYNC | SoundFlags.SND_NODEFAULT | SoundFlags.SND_FILENAME);
                    return;
                }
            }

            // Fallback to synthetic tone
            _cachedPiercingWav ??= PinnedCopy(GeneratePiercingWav());
            // Reached for unknown ids and for custom ids whose file does not exist.
            PlaySoundMemory(_cachedPiercingWav,
                IntPtr.Zero,
                SoundFlags.SND_ASYNC | SoundFlags.SND_NODEFAULT | SoundFlags.SND_MEMORY);
        }
        catch (Exception)
        {
            // Ignore sound playback errors
        }
    }

    private static byte[] PinnedCopy(byte[] data)
    {
        // With pinned: true, GC.AllocateArray puts the array on the pinned object heap, so the
        // garbage collector never moves it.
        var pinned = GC.AllocateArray<byte>(data.Length, pinned: true);
        data.CopyTo(pinned, 0);
        return pinned;
    }

    private static byte[] WritePcmWav(int sampleRate, short[] samples)
    {
        // Two bytes per 16-bit mono sample, so 7056 samples give 14112 data bytes.
        int dataLen = samples.Length * 2;
        using var ms = new MemoryStream();
        using var writer = new BinaryWriter(ms);

        writer.Write("RIFF"u8.ToArray());
        // The RIFF size counts everything after the first 8 bytes: 36 header bytes plus the data,
        // e.g. 36 + 14112 = 14148 for a 14156-byte file.
        writer.Write(36 + dataLen);
        writer.Write("WAVE"u8.ToArray());
        writer.Write("fmt "u8.ToArray());
        // Length of the PCM fmt chunk body that follows: format, channels, rate, byte rate, block
        // align and bits.
        writer.Write(16);
        writer.Write((short)1); // PCM format
        writer.Write((short)1); // 1 channel (mono)
        writer.Write(sampleRate);
        // Bytes per second are rate × channels × 2 bytes, so 88200 at 44100 Hz mono.
        writer.Write(sampleRate * 2); // byte rate
        writer.Write((short)2);       // block align
        writer.Write((short)16);      // 16 bits per sample
        writer.Write("data"u8.ToArray());
        writer.Write(dataLen);

        foreach (var sample in samples)
        {
            // BinaryWriter writes little-endian, the byte order WAV PCM data uses.
            writer.Write(sample);
        }

        writer.Flush();
        // ToArray copies the stream's contents, so the result stays valid after the MemoryStream
        // is disposed.
        return ms.ToArray();
    }

    public static byte[] GeneratePiercingWav()
    {
        const int sampleRate = 44100;
        const double duration = 0.16;
        // 44100 × 0.16 truncates to 7056 samples.
        int sampleCount = (int)(sampleRate * duration);
        var samples = new short[sampleCount];

        for (int i = 0; i < sampleCount; i++)
        {
            double time = (double)i / sampleRate;
            // A two-step tone: 1600 Hz for the first 80 ms, then 2400 Hz.
            double freq = time < 0.08 ? 1600.0 : 2400.0;
            double envelope = 1.0;

            // A 5 ms linear fade-in and a 10 ms linear fade-out; at the last sample, t ≈ 0.159977
            // s, the gain is about 0.002, so the sound ends near silence.
            if (time < 0.005) envelope = time / 0.005;
            else if (time > 0.15) envelope = (0.16 - time) / 0.01;

            // A peak of 28000 stays inside the short range of ±32767, so the cast never wraps.
            samples[i] = (short)(Math.Sin(2 * Math.PI * freq * time) * envelope * 28000.0);
        }

        return WritePcmWav(sampleRate, samples);
    }

    public static byte[] GenerateStaccatoWav()
    {
        const int sampleRate = 44100;
        const double durationPerPip = 0.04;
        const double pipGap = 0.025;
        // Three 40 ms pips separated by two 25 ms gaps.
        const double totalDuration = (durationPerPip * 3) + (pipGap * 2); // 0.17 seconds
        // 44100 × 0.17 truncates to 7497 samples.
        int sampleCount = (int)(sampleRate * totalDuration);
        var samples = new short[sampleCount];
        const double freq = 920.0;

        for (int i = 0; i < sampleCount; i++)
        {
            double time = (double)i / sampleRate;

            // Determine which pip is active at this time sample
            bool isPip1 = time >= 0 && time < durationPerPip;
            // Pip 2 spans 0.065–0.105 s and pip 3 spans 0.13–0.17 s; the samples between pips stay
            // zero.
            bool isPip2 = time >= (durationPerPip + pipGap) && time < (durationPerPip * 2 + pipGap);
            bool isPip3 = time >= (durationPerPip * 2 + pipGap * 2) && time < (durationPerPip * 3 + pipGap * 2);

            if (!isPip1 && !isPip2 && !isPip3)
            {
                samples[i] = 0;
                continue;
            }

            // Time counted from the start of the current pip drives only the envelope.
            double pipRelTime = isPip1 ? time :
                                isPip2 ? time - (durationPerPip + pipGap) :
                                         time - (durationPerPip * 2 + pipGap * 2);

            double envelope = 1.0;
            // Each pip has a 4 ms fade-in and a 5 ms fade-out over 0.035–0.04 s.
            if (pipRelTime < 0.004) envelope = pipRelTime / 0.004;
            else if (pipRelTime > 0.035) envelope = (0.04 - pipRelTime) / 0.005;

            // The sine uses absolute time, so the 920 Hz phase runs on across the gaps instead of
            // restarting with each pip.
            samples[i] = (short)(Math.Sin(2 * Math.PI * freq * time) * envelope * 27000.0);
        }

        return WritePcmWav(sampleRate, samples);
    }

    public static byte[] GenerateHighChimeWav()
    {
        const int sampleRate = 44100;
        const double duration = 0.24; // Ringing radar tail
        // 44100 × 0.24 gives 10584 samples.
        int sampleCount = (int)(sampleRate * duration);
        var samples = new short[sampleCount];
        const double fundamentalFreq = 2100.0;

        for (int i = 0; i < sampleCount; i++)
        {
            double time = (double)i / sampleRate;

            // Exponential decay envelope
            double decay = Math.Exp(-12.0 * time);

            // Fade-in attack curve
            double attack = time < 0.003 ? time / 0.003 : 1.0;

            // Harmonic synthesis: fundamental + high harmonic
            double vibe = 0.8 * Math.Sin(2 * Math.PI * fundamentalFreq * time) +
                          0.2 * Math.Sin(2 * Math.PI * (fundamentalFreq * 2) * time);

            // The gain is attack × e^(−12t): full after 3 ms, about 0.30 at 0.1 s and about 0.056
            // at the final 0.24 s. The weights 0.8 + 0.2 sum to 1, so the peak stays within 29000.
            samples[i] = (short)(vibe * attack * decay * 29000.0);
        }

        return WritePcmWav(sampleRate, samples);
    }

    public static byte[] GenerateDeepPulseWav()
    {
        const int sampleRate = 44100;
        const double duration = 0.20;
        // 44100 × 0.20 gives 8820 samples.
        int sampleCount = (int)(sampleRate * duration);
        var samples = new short[sampleCount];

        for (int i = 0; i < sampleCount; i++)
        {
            double time = (double)i / sampleRate;

            // Low frequency pitch-drop pulse (540 Hz to 340 Hz)
            double freq = 540.0 - (200.0 * (time / duration));
            // f falls linearly with time, e.g. at t = 0.1 s, f = 540 − 200 × 0.5 = 440 Hz.
            double envelope = 1.0;

            // An 8 ms fade-in, and a 50 ms fade-out that starts at 0.15 s and reaches zero at the
            // end.
            if (time < 0.008) envelope = time / 0.008;
            else if (time > 0.15) envelope = (0.20 - time) / 0.05;

            samples[i] = (short)(Math.Sin(2 * Math.PI * freq * time) * envelope * 29000.0);
        }

        return WritePcmWav(sampleRate, samples);
    }

    // ─── External Audio File Handling ────────────────────────────────────────

    /// <summary>
    /// Retrieves a list of custom sound files currently stored in the managed sounds directory.
    /// </summary>
    public IReadOnlyList<string> GetCustomSoundFiles()
    {
        try
        {
            // A missing folder or any I/O error gives an empty list instead of an exception.
            if (!Directory.Exists(SoundsDirectory)) return Array.Empty<string>();
            // Returns only top-level .wav names, without paths, and at most MaxCustomSounds of
            // them, in the order the file system lists them.
            return Directory.GetFiles(SoundsDirectory, "*.wav", SearchOption.TopDirectoryOnly)
                            .Select(Path.GetFileName)
                            .Where(f => !string.IsNullOrWhiteSpace(f))
                            .Take(MaxCustomSounds)
                            .ToList()!;
        }
        catch
        {
            return Array.Empty<string>();
        }
    }

    /// <summary>
    /// Imports a custom sound from the local filesystem, validating file limits, and copies
    /// it into the managed sounds directory.
    /// </summary>
    /// <returns>True if import was successful; otherwise, false.</returns>
    public bool ImportCustomSound(string sourceFilePath, out string error)
    {
        error = "";
        try
        {
            // Checks run in order: existence, the .wav extension, size, then the count limit; the
            // first failure sets error and returns false.
            if (!File.Exists(sourceFilePath))
            {
                error = "Selected file does not exist.";
                return false;
            }

            var ext = Path.GetExtension(sourceFilePath);
            if (!string.Equals(ext, ".wav", StringComparison.OrdinalIgnoreCase))
            {
                error = "Only audio files in .wav format are supported.";
                return false;
            }

            var fileInfo = new FileInfo(sourceFilePath);
            if (fileInfo.Length > MaxFileSizeBytes)
            {
                error = "Audio file exceeds the 10 MB size limit.";
                return false;
            }

            Directory.CreateDirectory(SoundsDirectory);

            // GetCustomSoundFiles stops at MaxCustomSounds, so a Count of 5 means the folder
            // already holds at least five .wav files.
            var existing = GetCustomSoundFiles();
            var fileName = Path.GetFileName(sourceFilePath);
            // A source with the same file name maps to the same destination, so replacing that
            // file is allowed even at the limit.
            var destPath = Path.Combine(SoundsDirectory, fileName);

            // Enforce maximum number of custom files limit
            // (if file already exists, we overwrite it, otherwise enforce limit)
            if (existing.Count >= MaxCustomSounds && !File.Exists(destPath))
            {
                error = $"Maximum custom sound limit ({MaxCustomSounds}) reached. Please remove an existing file from the sounds folder first.";
                return false;
            }

            // Overwrites any existing file of the same name.
            File.Copy(sourceFilePath, destPath, true);
            // The setter saves and raises SoundChanged only if the id differs; re-importing the
            // same name changes neither, but the sound still plays below.
            ActiveSoundId = CustomPrefix + fileName;
            // Plays the newly selected sound at once as confirmation.
            PlayAlertSound();

            return true;
        }
        catch (Exception ex)
        {
            // Any exception, e.g. access denied during the copy, becomes the returned message.
            error = ex.Message;
            return false;
        }
    }

    /// <summary>
    /// Opens the directory containing user audio files in Windows Explorer.
    /// Creates the directory if it does not exist yet.
    /// </summary>
    public void OpenSoundsFolder()
    {
        try
        {
            Directory.CreateDirectory(SoundsDirectory);
            // Explorer receives the folder path as its argument; launch failures are swallowed.
            Process.Start(new ProcessStartInfo("explorer.exe", SoundsDirectory) { UseShellExecute = true });
        }
        catch { }
    }

    // ─── Convenience Controls ────────────────────────────────────────────────

    public void ToggleMute()
    {
        // Unmuting always selects the piercing alarm, not the sound chosen before muting.
        ActiveSoundId = IsMuted ? SoundPiercingAlarm : SoundMuted;
    }

    // ─── Persistence ─────────────────────────────────────────────────────────

    private void LoadPreference()
    {
        try
        {
            // A missing file, bad JSON or a non-string value (GetString throws) all leave the
            // current id in place.
            if (!File.Exists(SettingsPath)) return;
            var json = File.ReadAllText(SettingsPath);
            using var doc = JsonDocument.Parse(json);
            if (doc.RootElement.TryGetProperty("firewall_alert_sound", out var val))
            {
                var setting = val.GetString();
                // A JSON null or a blank string is ignored.
                if (!string.IsNullOrWhiteSpace(setting))
                    _activeSoundId = setting;
            }
        }
        catch { }
    }

    private void SavePreference()
    {
        try
        {
            // Creates the AppData\BrariRo folder first, so WriteAllText is not run against a
            // missing directory.
            var dir = Path.GetDirectoryName(SettingsPath);
            if (!string.IsNullOrEmpty(dir))
                Directory.CreateDirectory(dir);

            // Read-merge-write: existing keys are copied in, so saving this one value keeps the
            // others.
            var dict = new Dictionary<string, object?>();

            if (File.Exists(SettingsPath))
            {
                try
                {
                    // If the existing file cannot be parsed, the inner catch leaves the dictionary
                    // empty and the file is rewritten with only this key.
                    var raw = File.ReadAllText(SettingsPath);
                    using var doc = JsonDocument.Parse(raw);
                    // Clone is needed for nested values because the JsonDocument is disposed
                    // before serialization, and a plain JsonElement from it would then be invalid.
                    foreach (var prop in doc.RootElement.EnumerateObject())
                    {
                        // Nested objects, arrays and nulls are kept as they are; numbers become
                        // doubles.
                        dict[prop.Name] = prop.Value.ValueKind switch
                        {
                            JsonValueKind.String => prop.Value.GetString(),
                            JsonValueKind.True => true,
                            JsonValueKind.False => false,
                            JsonValueKind.Number => prop.Value.GetDouble(),
                            _ => prop.Value.Clone()
                        };
                    }
                }
                catch { }
            }

            // Set after the merge, so the current id replaces any stored value.
            dict["firewall_alert_sound"] = _activeSoundId;

            var opts = new JsonSerializerOptions { WriteIndented = true };
            var newJson = JsonSerializer.Serialize(dict, opts);
            // Replaces the whole file in a single write.
            File.WriteAllText(SettingsPath, newJson);
        }
        catch { }
    }
}

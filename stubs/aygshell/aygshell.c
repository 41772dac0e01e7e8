/*
 * Stand-in for the handheld's aygshell.dll (Windows Mobile shell library), for the one call the
 * program reaches on this host: SndPlaySync, which the Vibrate plugin's mode 2 uses to play the
 * system "*vibrate*" sound. This host has no vibrator, so the sound plays as silence: the call
 * returns S_OK at once, as the device does when the sound has played.
 * Built into build/libaygshell.so, where Mono finds it for [DllImport("aygshell.dll")].
 */

unsigned int SndPlaySync(const void *pszSoundFile, int dwFlags)
{
    (void)pszSoundFile;
    (void)dwFlags;
    return 0;
}

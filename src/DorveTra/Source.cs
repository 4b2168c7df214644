namespace dorvetra
{
    /// <summary>
    /// Where a track is read from: an mhit of the iPod's own database, or an audio file. The
    /// values are <see cref="Constants">Constants</see>' kinds of media source.
    /// </summary>
    internal enum Source
    {
        IPOD = Constants.FromBuffer,
        FILE_MP3 = Constants.FromMP3File,
        FILE_M4A = Constants.FromAppleFile,
        FILE_WAV = Constants.FromGenericAudioFile,
        FILE_AAC = Constants.FromGenericVideoFile
    }
}

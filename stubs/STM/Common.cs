// Stand-in for the classroom server's shared definitions (NCommon, CMCCommon): only the names
// the interpreting panel uses. See README.md.

namespace NCommon
{
    /// <summary>
    /// Player events. The player keeps the last one it was sent.
    /// </summary>
    public enum TEventCall
    {
        StartIdle,
        StartAttention
    }

    /// <summary>
    /// 0 is success.
    /// </summary>
    public enum TError
    {
        Success = 0
    }
}

namespace CMCCommon
{
    /// <summary>
    /// Audio property names, as the audio server keeps them on a route.
    /// </summary>
    public class CMCCommonDefs
    {
        public const string CMC_AUDIO_MIC_MUTE = "Audio.MicMute";
        public const string CMC_AUDIO_SPEAKER_MUTE = "Audio.SpeakerMute";
        public const string CMC_AUDIO_CONNECTION_TYPE = "Audio.ConnectionType";
        public const string CMC_AUDIO_STREAM_LOOPBACK = "Audio.StreamLoopback";
        public const string CMC_AUDIO_STREAM_CAPTURE_DEVICE = "Audio.StreamCaptureDevice";
        public const string CMC_AUDIO_RECORD_TO = "Audio.RecordTo";
        public const string CMC_AUDIO_RECORD_TO_STUDENT_CH = "StudentChannel";
    }
}

namespace BravaVex.Core.Voice;

/// <summary>The two devices a call needs, already speaking the shared format.</summary>
public interface IVoiceDevice : System.IDisposable
{
    /// <summary>
    /// Both callbacks carry frames in the shared format; captured hands over microphone input, and
    /// render fills the buffer for playback.
    /// </summary>
    void Start(System.Action<short[]> captured, System.Action<short[]> render);
    event System.Action<string> Notice;
    event System.Action<string> Failed;
}

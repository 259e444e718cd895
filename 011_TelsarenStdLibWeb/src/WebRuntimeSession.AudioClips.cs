/*
 * Looks up a session audio clip by id and returns it only when the supplied capability matches the
 * stored one.
 */
namespace Telsaren.StdLib.Web;

public sealed partial class WebRuntimeSession
{
    private readonly Dictionary<string, WebAudioClip> _audioClips = new(StringComparer.Ordinal);

    /// <summary>The audio clip this session holds under <paramref name="id"/>, when the capability matches it.</summary>
    public bool TryGetAudioClip(string id, string capability, out WebAudioClip? clip)
    {
        // The dictionary is locked for the lookup and comparison.
        lock (_audioClips)
        {
            // FixedTimeEquals takes the same time wherever equal-length inputs differ; inputs of
            // different lengths fail at once.
            if (_audioClips.TryGetValue(id, out var candidate)
                && System.Security.Cryptography.CryptographicOperations.FixedTimeEquals(
                    System.Text.Encoding.ASCII.GetBytes(candidate.Capability), System.Text.Encoding.ASCII.GetBytes(capability)))
            {
                clip = candidate;
                return true;
            }
        }
        clip = null;
        return false;
    }
}

using System.Collections.Generic;
using Photon.Pun;
using TMPro;
using UnityEngine;

namespace QUALEREX;

/// <summary>
/// Which players are talking right now, and how loud - read from the game's own AnimatedMouth on each character
/// (the one that is not the ghost's). The mouth found for a character is cached.
/// </summary>
internal static class Mouths
{
    /// <summary>
    /// Destroyed Unity objects compare equal to null, which is how Prune finds dead characters or
    /// mouths. Pruning only runs when an insert pushes the cache past 64 entries.
    /// </summary>
    private static readonly Dictionary<Character, AnimatedMouth> _mouths = new Dictionary<Character, AnimatedMouth>();
    private static readonly List<Character> _stale = new List<Character>();

    /// <summary>Is this character's real body speaking right now, and if so with which color (green quiet, yellow medium, red loud).</summary>
    internal static bool Speaking(Character? c, out Color color)
    {
        color = Color.white;
        if (c == null) return false;
        var mouth = MouthOf(c);
        if (mouth == null || !mouth.isSpeaking) return false;
        // a dead or passed-out body does not count as speaking
        if (c.data == null || c.data.dead || c.data.passedOut) return false;
        float level = mouth.volume;
        // Example: volume 0.9 is red, 0.6 is yellow, and exactly 0.5 is still green.
        if (level > 0.8f) color = Color.red;
        else if (level > 0.5f) color = Color.yellow;
        else color = Color.green;
        return true;
    }

    /// <summary>The character that player actor number sits at.</summary>
    internal static Character? ByActor(List<Character> all, int actor)
    {
        for (int i = 0; i < all.Count; i++)
        {
            var c = all[i];
            if (c == null || c.photonView == null) continue;
            // The first character owned by that actor number wins; null if there is none.
            if (c.photonView.OwnerActorNr == actor) return c;
        }
        return null;
    }

    private static AnimatedMouth? MouthOf(Character c)
    {
        // A cached mouth that has since been destroyed reads as null here and is looked up again.
        if (_mouths.TryGetValue(c, out var cached) && cached != null) return cached;
        var mouth = c.GetComponent<AnimatedMouth>();
        // The mouth on the character itself wins. Otherwise the first non-ghost mouth among its
        // children is used, inactive ones included.
        if (mouth == null || mouth.isGhost)
        {
            mouth = null;
            foreach (var m in c.GetComponentsInChildren<AnimatedMouth>(true))
            {
                if (m != null && !m.isGhost)
                {
                    mouth = m;
                    break;
                }
            }
        }
        // A character without a usable mouth is not cached, so the search repeats on every call.
        if (mouth != null)
        {
            _mouths[c] = mouth;
            if (_mouths.Count > 64) Prune();
        }
        return mouth;
    }

    private static void Prune()
    {
        _stale.Clear();
        foreach (var kv in _mouths)
            if (kv.Key == null || kv.Value == null) _stale.Add(kv.Key);
        foreach (var c in _stale) _mouths.Remove(c);
    }
}

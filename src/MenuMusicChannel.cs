/*
 * Tags an object with one of four music channel modes; COUNT holds the number of modes and is not
 * a mode itself.
 */
using UnityEngine;

public class MenuMusicChannel : MonoBehaviour
{
    public enum ChannelMode
    {
        Ambient_1,
        Action_1,
        Ambient_2,
        Action_2,
        COUNT
    }

    public ChannelMode channelMode;
}

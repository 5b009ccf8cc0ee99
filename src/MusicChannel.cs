/*
 * Tags a child AudioSource with the music layer slot it fills.
 */
using UnityEngine;

public class MusicChannel : MonoBehaviour {

public enum ChannelMode { Ambient, Tension, Action, Stinger, COUNT }
public ChannelMode channelMode;

}

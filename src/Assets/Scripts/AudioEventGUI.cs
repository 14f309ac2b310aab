/*
 * Holds a single inspector flag, showEvents, with no behaviour of its own.
 */
using UnityEngine;

public class AudioEventGUI : MonoBehaviour
{
	public bool showEvents = false;
}

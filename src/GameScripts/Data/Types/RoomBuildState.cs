/*
 * Room build states Preview, Building and Built, with Preview as zero.
 */
using UnityEngine;

public enum RoomBuildState
{
    Preview,
    Building,
    Built
}

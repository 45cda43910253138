/*
 * An empty Unity component; attaching it gives a GameObject no added behaviour.
 */
using UnityEngine;

namespace CaptainsHat
{
    public sealed class CaptainsHatMarker : MonoBehaviour { }
}

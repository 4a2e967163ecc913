/*
 * Declares an empty component with no fields or behaviour.
 */
using UnityEngine;

namespace Elsalio
{
    public class PathTool : MonoBehaviour
    {
    }
}

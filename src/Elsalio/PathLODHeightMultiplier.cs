/*
 * Stacks each child at a local height proportional to its index and zeroes its x and z; with 0.02,
 * the child at index 2 sits at y 0.04.
 */
using UnityEngine;

namespace Elsalio
{
    public class PathLODHeightMultiplier : MonoBehaviour
    {
        [Range(0,0.1f)] public float heightMultiplier = 0.02f;

        void Start()
        {
            int childCount = transform.childCount;

            for (int i = 0; i < childCount; i++)
            {
                Transform childTransform = transform.GetChild(i);
                childTransform.localPosition = new Vector3(0, heightMultiplier * i, 0);
            }
        }
    }
}

/*
 * Each frame, the object's world z is overwritten with the configured value, while x and y are
 * kept.
 */
using UnityEngine;

public class KeepZPosition : MonoBehaviour
{
    public float z;

    private void Update()
    {
        Vector3 p = transform.position;
        p.z = z;
        transform.position = p;
    }
}

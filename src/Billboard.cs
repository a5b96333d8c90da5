using UnityEngine;

/// Подпись всегда повёрнута к камере — иначе в море её не прочитать.
public class Billboard : MonoBehaviour
{
    private Camera cam;

    private void LateUpdate()
    {
        if (cam == null)
        {
            cam = Camera.main;
        }
        if (cam == null)
        {
            return;
        }

        // Copying the camera's rotation keeps every label parallel to the screen, so text never
        // mirrors when seen from behind.
        transform.rotation = cam.transform.rotation;
    }
}

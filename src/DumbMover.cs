using UnityEngine;

/// Для проверки флота: корабль просто идёт вперёд своим курсом, без
/// парусов, ветра и руля.
public class DumbMover : MonoBehaviour
{
    public float speed = 5.0f;   // м/с

    private void Update()
    {
        transform.position = transform.position + transform.forward * (speed * Time.deltaTime);
    }
}

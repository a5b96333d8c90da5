using UnityEngine;

/// Камера сзади-сверху, за кормой. Высота камеры идёт за морем понемногу —
/// иначе на волне глаз ездит вверх-вниз. turn доворачивает камеру вокруг
/// корабля поверх базового положения.
public class CameraFollow : MonoBehaviour
{
    public Transform target;
    public float distance = 98.0f;
    public float pitch = 34.0f;   // градусов выше воды
    public float smooth = 6.0f;
    public float turn = 0.0f;     // доворот, градусов, поверх базового

    private float eyeY;           // глазам не на каждую качку, а ровнее
    private bool eyeKnown;
    public const float MinPitch = 8.0f;  // совсем вровень с морем — уже не обзор
    public const float MaxPitch = 85.0f; // выше — почти отвесно сверху

    private Vector3 Aim()
    {
        Vector3 at = target.position;
        // Until TrackHeight has run, the aim uses the target's raw height.
        return new Vector3(at.x, eyeKnown ? eyeY : at.y, at.z);
    }

    private void TrackHeight(float dt)
    {
        float under = target.position.y;
        if (!eyeKnown)
        {
            eyeY = under;
            eyeKnown = true;
            return;
        }
        // The height follows at a third of the position rate: with smooth 6 the rate is 2 per
        // second.
        float k = 1.0f - Mathf.Exp(-smooth / 3.0f * dt);
        eyeY = Mathf.Lerp(eyeY, under, k);
    }

    private Vector3 Want()
    {
        Vector3 fwd = target.forward;
        fwd.y = 0.0f;
        // Facing straight up or down, the forward projection goes to zero; +z is taken instead.
        if (fwd.sqrMagnitude < 1e-6f)
        {
            fwd = Vector3.forward;
        }
        fwd.Normalize();

        // Камера — за кормой, с доворотом turn.
        Vector3 back = Quaternion.Euler(0.0f, turn, 0.0f) * -fwd;

        float up = Mathf.Clamp(pitch, MinPitch, MaxPitch) * Mathf.Deg2Rad;
        Vector3 away = back * Mathf.Cos(up) + Vector3.up * Mathf.Sin(up);

        return Aim() + away * distance;
    }

    private void LateUpdate()
    {
        if (target == null)
        {
            return;
        }

        TrackHeight(Time.deltaTime);

        // An exponential coefficient gives the same smoothing at any frame rate.
        float k = 1.0f - Mathf.Exp(-smooth * Time.deltaTime);
        transform.position = Vector3.Lerp(transform.position, Want(), k);
        transform.LookAt(Aim());
    }

    /// Чтобы в первом кадре не ехала из угла в угол.
    public void Snap()
    {
        if (target == null)
        {
            return;
        }
        // Clearing eyeKnown makes TrackHeight take the current height at once.
        eyeKnown = false;
        TrackHeight(0.0f);
        transform.position = Want();
        transform.LookAt(Aim());
    }
}

using UnityEngine;

/// Качается на волне: поднимается и опускается вместе с морем и слегка
/// кренится по склону воды под собой. Далёкие от камеры не трогает.
public class Bobber : MonoBehaviour
{
    public float tilt = 0.55f;   // доля наклона волны, а не кувырок

    /// Насколько утопить предмет в воду.
    public float sink;

    /// Дальше этого от камеры качать незачем.
    public const float Near = 520f; // дальше этого — на глаз уже не разобрать

    private Quaternion rest;
    private float baseY;
    private bool known;

    private void Start()
    {
        rest = transform.rotation;
        baseY = transform.position.y;
        known = true;
    }

    private void LateUpdate()
    {
        if (!known)
        {
            return; // до Start положение покоя ещё не запомнено
        }

        Camera cam = Camera.main;
        if (cam == null)
        {
            return;
        }

        // Далёкие не поднимаем — и саму волну под ними не считаем.
        Vector3 at = transform.position;
        Vector3 eye = cam.transform.position;
        float dx = at.x - eye.x;
        float dz = at.z - eye.z;
        // Squared distances avoid a square root: Near 520 compares against 270400.
        if (dx * dx + dz * dz > Near * Near)
        {
            return;
        }

        // The height is computed from the rest height taken at Start, not from the current y, so
        // the offset never accumulates from frame to frame.
        at.y = baseY + SeaMesh.HeightAt(at.x, at.z) - sink;
        transform.position = at;

        float gx;
        float gz;
        SeaMesh.SlopeAt(at.x, at.z, out gx, out gz);
        // Atan turns the slope into an angle, and tilt 0.55 scales it: a slope of 1 gives 45° *
        // 0.55 ≈ 24.75°.
        float sideways  = Mathf.Atan(gz) * Mathf.Rad2Deg * tilt;
        float endways   = Mathf.Atan(gx) * Mathf.Rad2Deg * tilt;
        // The wave tilt is in world axes, so it turns the resting rotation from outside and the
        // prefab's own turn is kept.
        transform.rotation = Quaternion.Euler(sideways, 0.0f, -endways) * rest;
    }
}

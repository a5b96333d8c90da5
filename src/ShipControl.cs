using UnityEngine;
using UnityEngine.InputSystem;

public class ShipControl : MonoBehaviour {

    [Header("Характеристики корабля")]
    public float maxSpeed = 6f;           // м/с, максимум полным ветром
    public float turnRadius = 45f;         // м, минимальный радиус поворота
    public float enginePower = 40000f;     // Н, тяга при полных парусах
    public float keelGrip = 0.9f;          // 0..1, «килевое» сопротивление дрейфу

    // Уровни парусов: -0.3 (назад), 0 (убраны), 0.35, 0.7, 1.0
    private static readonly float[] SailLevels = { -0.3f, 0f, 0.35f, 0.7f, 1f };
    /// <summary>
    /// Index into SailLevels. Update clamps it to 0..4, and OnGUI names use the same order.
    /// </summary>
    private int sail = 1;                 // 0..4, пока паруса убраны

    private Rigidbody body;

    void Start() {
        body = GetComponent<Rigidbody>();
    }

    void Update() {
        if (Keyboard.current != null) {
            if (Keyboard.current.upArrowKey.wasPressedThisFrame)
                sail = Mathf.Min(sail + 1, 4);
            if (Keyboard.current.downArrowKey.wasPressedThisFrame)
                sail = Mathf.Max(sail - 1, 0);
        }
    }

    void FixedUpdate() {
        // 1) Тяга вдоль носа
        float sailForce = SailLevels[sail];
        body.AddForce(transform.forward * enginePower * sailForce);

        // 2) Поворот руля — зависит от текущей скорости (без хода не повернёшься)
        float speed = Vector3.Dot(body.linearVelocity, transform.forward);
        float turnInput = 0f;
        if (Keyboard.current != null) {
            if (Keyboard.current.aKey.isPressed || Keyboard.current.leftArrowKey.isPressed)
                turnInput = -1f;
            // If both directions are held, right wins.
            if (Keyboard.current.dKey.isPressed || Keyboard.current.rightArrowKey.isPressed)
                turnInput = 1f;
        }
        // Угловая скорость ограничена радиусом поворота при текущей скорости
        float turnRate = Mathf.Abs(speed) / turnRadius;          // рад/с
        // At 6 m/s on a 45 m radius the rate is 0.133 rad/s, about 0.15° per 0.02 s step.
        // Reversing also steers, and at zero speed there is no turn.
        transform.Rotate(0f, turnInput * turnRate * Mathf.Rad2Deg * Time.fixedDeltaTime, 0f);

        // 3) Килевое сопротивление — «гасит» боковое скольжение
        Vector3 vel = body.linearVelocity;
        Vector3 along = transform.forward * Vector3.Dot(vel, transform.forward);
        Vector3 sideslip = vel - along;
        // Scales only the sideways part of velocity each physics step, and the bow-aligned part
        // passes through unchanged. With keelGrip 0.9 and a 0.02 s step, 1 − 0.9·0.02·10 = 0.82,
        // so 82% of the drift survives each step.
        body.linearVelocity = along + sideslip * (1f - keelGrip * Time.fixedDeltaTime * 10f);

        // 4) Ограничение максимальной скорости
        if (body.linearVelocity.magnitude > maxSpeed)
            body.linearVelocity = body.linearVelocity.normalized * maxSpeed;
    }

    // Простейший HUD
    void OnGUI() {
        string[] sailName = { "Задний ход", "Убраны", "Малый", "Средний", "Полный" };
        GUI.Label(new Rect(10, 10, 300, 20), "Паруса: " + sailName[sail]);
        GUI.Label(new Rect(10, 30, 300, 20), "Ход: " + body.linearVelocity.magnitude.ToString("0.0") + " м/с");
    }
}

/*
 * Spawns count copies of shipPrefab in rows of six, 40 units apart, each turned to a random
 * heading, and swaps each ship's ShipControl for a DumbMover.
 */
using UnityEngine;

/// Проверка: расставляет сеткой count кораблей со случайным курсом и
/// заменяет им управление на простое движение.
public class FleetTest : MonoBehaviour
{
    public GameObject shipPrefab;
    public int count = 30;
    public float area = 300.0f;

    private void Start()
    {
        for (int i = 0; i < count; ++i)
        {
            // Column is i % 6 and row is i / 6, both shifted back by half of area; with area 300,
            // ship 7 lands at x = -110, z = -110.
            float x = (i % 6) * 40.0f - area / 2.0f;
            float z = (i / 6) * 40.0f - area / 2.0f;
            GameObject ship = Instantiate(shipPrefab,
                                          new Vector3(x, 2.5f, z),
                                          Quaternion.identity);
            float heading = Random.Range(0.0f, 360.0f);
            ship.transform.rotation = Quaternion.Euler(0.0f, heading, 0.0f);
            Destroy(ship.GetComponent<ShipControl>());
            ship.AddComponent<DumbMover>();
        }
    }
}

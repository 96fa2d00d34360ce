/*
 * Makes sure a GameManager exists in every scene: it reuses the object named GameManager or
 * instantiates the prefab, and fromLogin records whether one already existed.
 */
using UnityEngine;

public class GameManagerLoader : MonoBehaviour
{
    public Character player;
    public GameObject gameManager;

    void Awake() {
        GameObject gmObject = GameObject.Find("GameManager");
        bool fromLogin = true;
        if (gmObject == null) {
            fromLogin = false;
            gmObject = Instantiate(gameManager, Vector3.zero, Quaternion.identity);
            gmObject.name = "GameManager";
        }
        GameManager gm = gmObject.GetComponent<GameManager>();
        gm.fromLogin = fromLogin;
    }
}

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
            gmObject = Instantiate(gameManager, new Vector3(0, 0, 0), Quaternion.identity);
            gmObject.name = "GameManager";
        }
        GameManager gm = gmObject.GetComponent<GameManager>();
        gm.fromLogin = fromLogin;
    }
}

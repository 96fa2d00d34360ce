using UnityEngine;

public class MainSceneLoaded : MonoBehaviour
{   
    public GameObject FloatingText;
    public static MainSceneLoaded instance;

    void Awake() {
        instance = this;
    }

    // Start is called before the first frame update
    void Start()
    {
        // Runs each time this scene loads, asking the server for the existing clients.
        Client.instance.askExisting();
    }

    // Update is called once per frame
    void Update()
    {

    }

    public void ShowTextError() {
        Instantiate(this.FloatingText, new Vector3(19.0f, 3.0f, 20.0f),Quaternion.identity);
    }
}

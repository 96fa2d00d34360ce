using UnityEngine;

public class ChangeAula : MonoBehaviour
{

    // Start is called before the first frame update
    void Start()
    {
        
    }

    // Update is called once per frame
    void Update()
    {
        // SendJoin is called on every frame while Client reports reconnected. Nothing here clears
        // that flag.
        if (Client.instance.reconnected)
            Client.instance.SendJoin();
    }
}

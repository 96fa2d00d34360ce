using UnityEngine;

public class FloatingText : MonoBehaviour
{
    public float destroy = 0.5f;
    // Start is called before the first frame update
    void Start()
    {   
        // Removes the object destroy seconds after it appears, 0.5 by default.
        Destroy(this.gameObject, destroy);
    }

    // Update is called once per frame
    void Update()
    {
    }
}

/*
 * Character picker: the prefab objects are moved one at a time between an on-screen and an
 * off-screen point taken from two marker objects. The arrow keys cycle with wraparound, and Return
 * stores the chosen index in Client, sends the config and loads "MainScene".
 */
using UnityEngine;
using UnityEngine.SceneManagement;

public class CharacterSelector : MonoBehaviour
{
    public GameObject[] prefabs;
    public GameObject inS;
    public GameObject outS;
    public Vector3 inScreen;
    public Vector3 offScreen;
    public int selected = 0;

    void Awake()
    {
        inScreen = inS.transform.position;
        offScreen = outS.transform.position;
    }

    // Update is called once per frame
    void Update()
    {
        if (Input.GetKeyDown(KeyCode.Return))
        {
            select();
        }
        if (Input.GetKeyDown(KeyCode.RightArrow))
        {
            next();
        }
        if (Input.GetKeyDown(KeyCode.LeftArrow))
        {
            previous();
        }
    }

    public void next()
    {
        prefabs[selected].transform.position = offScreen;
        // Wraps at the end, e.g. with 3 prefabs, 2 goes to 0.
        selected = (selected + 1) % prefabs.Length;
        prefabs[selected].transform.position = inScreen;
    }

    public void previous()
    {
        prefabs[selected].transform.position = offScreen;
        selected -= 1;
        // Wraps at the start, e.g. with 3 prefabs, 0 goes to 2.
        if (selected < 0)
            selected += prefabs.Length;
        prefabs[selected].transform.position = inScreen;
    }

    public void select()
    {
        Client.instance.prefab = selected;
        // The index is stored before SendConfig, which runs before the scene changes.
        Client.instance.SendConfig();
        SceneManager.LoadScene("MainScene");
    }
}

/*
 * Persistent singleton that survives scene loads, owns the Client, and runs on the main thread the
 * tasks that socket callbacks queue, linking network threads to Unity objects. It keeps a map from
 * player id to spawned Character, creates and removes characters on request, and loads scenes,
 * clearing the map each time.
 */
using System.Collections.Concurrent;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.SceneManagement;

public class GameManager : MonoBehaviour
{
    public Character player;
    public GameObject[] prefabs;
    public Dictionary<int,Character> dictPlayers;

    /// <summary>
    /// A concurrent queue, because socket threads add tasks while Update removes them.
    /// </summary>
    public ConcurrentQueue<System.Action> tasksList;

    public static GameManager instance;
    public Client client;

    public bool fromLogin = true;
    public bool toAula = false;

    void Awake() {
        instance = this;
        DontDestroyOnLoad(instance.gameObject);
    }

    // Start is called before the first frame update
    void Start()
    {
        tasksList = new ConcurrentQueue<System.Action>();
        dictPlayers = new Dictionary<int, Character>();
        // The queue is created before the Client starts connecting, so early callbacks always find
        // it.
        client = new Client();
        client.StartClient();
    }

    // Update is called once per frame
    void Update()
    {
        // Runs every queued task each frame, in arrival order.
        while (tasksList.TryDequeue(out System.Action task)) {
            task();
        }
    }

    public Character getPlayer(int id) {
        if (!dictPlayers.ContainsKey(id)) {
            Debug.LogError("This player does not exist");
            return null;
        }

        return dictPlayers[id];
    }

    public void idReceived() {
        if (!fromLogin) {
            Client.instance.prefab = 0;
            Client.instance.SendConfig();
        }
    }

    public void addPlayer(int id, Vector3 position, int prefab, string name) {
        GameObject characterobj;
        // toAula is set by changeServer, so only the first character added afterwards gets
        // identity rotation.
        if (toAula) {
            characterobj = Instantiate(prefabs[prefab], position,
            Quaternion.identity);
            toAula = false;
        }
        else {
            characterobj = Instantiate(prefabs[prefab], position,
            Quaternion.Euler(new Vector3(0, 50, 0)));
        }
        Character character = characterobj.GetComponent<Character>();
        character.name = name;
        // Dictionary.Add throws if this id is already present.
        dictPlayers.Add(id, character);

        // It's the main character
        if (id == Client.instance.ID) {
            GameObject camera = GameObject.Find("Camera");
            camera.transform.parent = characterobj.transform;
            camera.transform.localPosition = new Vector3(0, 3, -4);
            camera.transform.localRotation = Quaternion.Euler(new Vector3(20, 0, 0));
            player = character;
            player.mainCharacter = true;
        }
    }

    public void removePlayer(int id) {
        Destroy(dictPlayers[id].gameObject);
        dictPlayers.Remove(id);
    }
        
    public void logCheck(int correct) {
        Login.instance.logChecked(correct);
    }

    public void enterAula() {
        dictPlayers.Clear();
        SceneManager.LoadScene("Aula");
    }

    public void backToMain() {
        dictPlayers.Clear();
        SceneManager.LoadScene("MainScene");
    }

    public void NotMainServer() {
        if (SceneManager.GetActiveScene().name == "Login") {
            Login.instance.errorConnecting();
        }
    }

    void OnApplicationQuit() {
        // I have to send to the server that I am logging out
        Client.instance.SendLeaving();
    }
}

/*
 * Login screen controller: Tab moves focus to the password field, and Return or LogIn sends the
 * name and password through Client.SendLogin. The reply arrives through GameManager.logCheck at
 * logChecked, which loads ChooseCharacter on 1 or otherwise shows the error and clears both
 * fields.
 */
using UnityEngine.SceneManagement;
using UnityEngine;
using UnityEngine.UI;
using System.Net.Sockets;

public class Login : MonoBehaviour {

    public InputField InputName;
    public InputField InputPasword;
    public Text error;

    public GameObject errorCon, defaultCon;

    public static Login instance;

    void Awake(){
        instance = this;    
        error.enabled = false;
    }

    void Update(){
        if(Input.GetKeyDown(KeyCode.Tab)){
            InputPasword.Select();
        }
        if(Input.GetKeyDown(KeyCode.Return)) {
            this.LogIn();
        }
    }

    public void LogIn() {
        // Returns at once; the result comes back later through logChecked.
        Client.instance.SendLogin(InputName.text, InputPasword.text);
    }

    public void logChecked(int correct) {
        if (correct == 1)
            SceneManager.LoadScene("ChooseCharacter");
        else {
            error.enabled=true;
            InputName.text="";
            InputPasword.text="";
        }
    }

    /// <summary>
    /// Called through GameManager.NotMainServer when a connect fails while this scene is active.
    /// </summary>
    public void errorConnecting() {
        defaultCon.SetActive(false);
        errorCon.SetActive(true);
    }

    public void quit() {
        Debug.Log("HENLOOO");
        Application.Quit();
    }

}

/*
 * A tutorial-list entry. Setup shows the finished or unfinished image for its module id. OnClick
 * closes the list, starts that module and plays a click, doing nothing when id is empty.
 */
using UnityEngine;
using UnityEngine.UI;

public class TutorialStartModule : MonoBehaviour
{
    public string id;
    public GameObject imageUnfinished;
    public GameObject imageFinished;

    public void Setup()
    {
        imageUnfinished.SetActive(!GameManager.Tutorial.TutorialModuleFinished(id));
        imageFinished.SetActive(GameManager.Tutorial.TutorialModuleFinished(id));
    }

    public void OnClick()
    {
        if (!string.IsNullOrEmpty(id))
        {
            GameManager.Tutorial.ToggleList(false);
            GameManager.Tutorial.ActivateModule(id, true);
        AudioManager.PlayAudio("ui_click_option_button_generic");
        }
    }
}

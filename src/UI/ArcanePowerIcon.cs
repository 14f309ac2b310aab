/*
 * Toggles a power icon between on and off. A change first resets the animation sequencer, scales
 * and alphas, then either shows the glow and on graphic and replays the sequence, or hides them.
 */
using BrunoMikoski.AnimationSequencer;
using UnityEngine;
using UnityEngine.UI;

public class ArcanePowerIcon : MonoBehaviour
{
    public GameObject glow;
    public GameObject powerOn;
    public GameObject powerOff;

    private bool _state;
    
    public void SetState(bool isOn)
    {
        // _state starts false, so a first SetState(false) does nothing.
        if (isOn == _state)
        {
            return;
        }
        _state = isOn;

        AnimationSequencerController sequencer = GetComponent<AnimationSequencerController>();
        sequencer.Kill();
        sequencer.SetProgress(0);
        glow.transform.localScale = Vector3.one;
        powerOn.transform.localScale = Vector3.one;
        powerOff.transform.localScale = Vector3.one;
        powerOn.GetComponent<CanvasGroup>().alpha = 1;
        powerOff.GetComponent<CanvasGroup>().alpha = 1;
        
        if (isOn)
        {
            glow.SetActive(true);
            powerOn.SetActive(true);
            sequencer.Play();
        }
        else
        {
            glow.SetActive(false);
            powerOn.SetActive(false);
        }
    }
}

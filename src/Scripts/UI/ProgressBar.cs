/*
 * Segmented progress bar. Initialize instantiates one block prefab per entry, each with an outer
 * image for the empty state and a child image that SetProgress fills. Hide releases the instances.
 */
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.AddressableAssets;

public class ProgressBar : MonoBehaviour
{
    public AssetReference blockPrefab;

    public Sprite activeUndone;
    public Sprite activeDone;
    public Sprite passiveUndone;
    public Sprite passiveDone;

    private Image[] _blocks;

    public void Initialize(bool[] blocks, TextAnchor alignment = TextAnchor.MiddleCenter)
    {
        GetComponent<HorizontalLayoutGroup>().childAlignment = alignment;

        // Use a prefab to initialize the blocks to seal us from the complexity of UI Masks/Frames.
        _blocks = new Image[blocks.Length];
        for (int i = 0; i < _blocks.Length; ++i)
        {
            GameObject block = Addressables.InstantiateAsync(blockPrefab).WaitForCompletion();
            block.transform.SetParent(transform, false);

            // Inactive? Display the undone state.
            block.GetComponent<Image>().sprite = blocks[i] ? activeUndone : passiveUndone;

            _blocks[i] = block.transform.GetChild(0).GetComponent<Image>();
            _blocks[i].sprite = blocks[i] ? activeDone : passiveDone;
        }
    }

    public void Hide()
    {
        if (_blocks == null)
        {
            return;
        }

        foreach (Image block in _blocks)
        {
            Addressables.ReleaseInstance(block.transform.parent.gameObject);
        }
    }

    public void SetProgress(float value)
    {
        // Each block covers an equal share of 0–1. Example with 4 blocks and value 0.6: blocks 0
        // and 1 fill fully, block 2 gets (0.6−0.5)/0.25 = 0.4, and block 3 gets −0.6, which Image
        // clamps to 0. Initialize must run first.
        float part = 1.0f / _blocks.Length;
        for (int i = 0; i < _blocks.Length; ++i)
        {
            float prevProgress = i * part;

            if (value > prevProgress + part)
            {
                _blocks[i].fillAmount = 1.0f;
            }
            else
            {
                _blocks[i].fillAmount = Mathf.Min((value - prevProgress) / part, 1.0f);
            }
        }
    }
}

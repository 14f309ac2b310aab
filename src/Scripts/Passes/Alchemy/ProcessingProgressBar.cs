using UnityEngine;
using UnityEngine.AddressableAssets;
using Unity.Entities;
using TMPro;
using static Equipment;

public class ProcessingProgressBar : MonoBehaviour
{
    public AssetReference blockPrefab;
    public TextMeshProUGUI numPhases;

    ProgressBlock[] _allBlocks;
    ProgressBlock[] _blocks;
    int[] _baseAPLengths;
    int[] _apLengths;

    public void Initialize(
            Entity entity,
            int phases = 0
            )
    {
        // Addressables instances from an earlier call are released before rebuilding.
        if(_allBlocks != null)
        {
            foreach(var block in _allBlocks)
            {
                Addressables.ReleaseInstance(block.gameObject);
            }
        }

        var manager = World.DefaultGameObjectInjectionWorld.EntityManager;
        var baseProcessingBlocks = manager.GetBuffer<BaseProcessingBlock>(entity);
        var processingBlocks = manager.GetBuffer<ProcessingBlock>(entity);

        // _allBlocks also holds Skipped blocks and is sized for the longer buffer. _blocks holds
        // one progress-bearing block per ProcessingBlock.
        _allBlocks = new ProgressBlock[Mathf.Max(baseProcessingBlocks.Length, processingBlocks.Length)];
        _blocks = new ProgressBlock[processingBlocks.Length];

        // Count how long each section of processing blocks is: anyone can operate, operator needed, or operator needed
        // for a different reason (the second section won't happen if we don't have operators)
        _baseAPLengths = new int[3]; // Anyone, Operator, AnyoneAgain
        _apLengths = new int[3];
        // A block without NeedsOperator counts into slot 1. Once slot 1 is non-empty,
        // NeedsOperator blocks go to slot 2, otherwise to slot 0. For example, NeedsOperator
        // values true, true, false, true give counts 2, 1, 1.
        for (int i = 0; i < baseProcessingBlocks.Length; ++i)
        {
            if (!baseProcessingBlocks[i].NeedsOperator)
                _baseAPLengths[1]++; // Operator
            else if (_baseAPLengths[1] > 0)
                _baseAPLengths[2]++; // AnyoneAgain
            else
                _baseAPLengths[0]++; // Anyone first
        }
        for (int i = 0; i < processingBlocks.Length; ++i)
        {
            if (!processingBlocks[i].NeedsOperator)
                _apLengths[1]++; // Operator
            else if (_apLengths[1] > 0)
                _apLengths[2]++; // AnyoneAgain
            else
                _apLengths[0]++; // Anyone first
        }

        // Create the blocks, using the AP lengths as the guide
        int ai = 0;
        int pi = 0;
        // In each section, current blocks beyond the base count become Debuff blocks. Base blocks
        // beyond the current count become Skipped blocks and are left out of _blocks. For example,
        // base 3 and current 2 give 2 Normal and 1 Skipped. Blocks in section 1 are made with
        // isActive false.
        for (int a = 0; a < 3; ++a)
        {
            // If the AP maximum created more blocks, this implies buffs
            if (_apLengths[a] - _baseAPLengths[a] > 0)
            {
                // Add the regular blocks
                for (int i = 0; i < _apLengths[a]; ++i)
                {
                    if (i < _baseAPLengths[a])
                        _allBlocks[ai] = MakeBlock(a != 1, ProgressBlock.BlockType.Normal);
                    else
                        _allBlocks[ai] = MakeBlock(a != 1, ProgressBlock.BlockType.Debuff);

                    _blocks[pi] = _allBlocks[ai];
                    ai++;
                    pi++;
                }
            }
            // Otherwise we have debuffs, some of our processing scripts exceed the capability of our AP
            else
            {
                // Add the blocks at our maximum capability
                for (int i = 0; i < _baseAPLengths[a]; ++i)
                {
                    if (i < _apLengths[a])
                    {
                        _allBlocks[ai] = MakeBlock(a != 1, ProgressBlock.BlockType.Normal);
                        _blocks[pi] = _allBlocks[ai];
                        ai++;
                        pi++;
                    }
                    else
                        _allBlocks[ai++] = MakeBlock(a != 1, ProgressBlock.BlockType.Skipped);
                }
            }
        }

        if (phases > 0)
        {
            numPhases.gameObject.SetActive(true);
            // Moved to the end so the label sits after the blocks.
            numPhases.transform.SetAsLastSibling();
            numPhases.text = string.Format("x{0}", phases);
        }
        else
        {
            numPhases.gameObject.SetActive(false);
        }
    }

    ProgressBlock MakeBlock(bool isActive, ProgressBlock.BlockType type)
    {
        // WaitForCompletion blocks until the instance has loaded, so the blocks are created in
        // order.
        var op = Addressables.InstantiateAsync(blockPrefab);
        var block = op.WaitForCompletion().GetComponent<ProgressBlock>();
        block.transform.SetParent(transform, false);
        block.SetBlock(isActive, type);
        return block;
    }

    public void Hide()
    {
        if (_allBlocks == null)
            return;

        foreach (var block in _allBlocks)
        {
            Addressables.ReleaseInstance(block.gameObject);
        }
        _allBlocks = null;
    }

    public void SetProgress(float value, int phases = 0)
    {
        // Each block covers an equal share of progress. With 4 blocks and value 0.6, blocks 0 and
        // 1 are full and block 2 gets (0.6 - 0.5) / 0.25 = 0.4.
        var singleSegment = 1.0f / _blocks.Length;

        // Set the blocks to enabled or disabled according to the progress
        for (int i = 0; i < _blocks.Length; ++i)
        {
            var segment = (float)i * singleSegment;
            if (value > segment + singleSegment)
            {
                _blocks[i].SetProgress(1.0f);
            }
            else
            {
                var localProgress = Mathf.Min((value - segment) / singleSegment, 1.0f);
                _blocks[i].SetProgress(localProgress);
            }
        }

        // Passing 0 phases hides the label.
        if (phases > 0)
        {
            numPhases.gameObject.SetActive(true);
            numPhases.transform.SetAsLastSibling();
            numPhases.text = string.Format("x{0}", phases);
        }
        else
        {
            numPhases.gameObject.SetActive(false);
        }
    }
}

/*
 * An Image that renders where its stencil differs from the reference, by drawing with a fresh copy
 * of the base material set to a NotEqual comparison.
 */
using UnityEngine;
using UnityEngine.UI;

public class CutoutMaskUI : Image
{
    public override Material materialForRendering
    {
        get
        {
            Material result = new Material(base.materialForRendering);
            result.SetInt("_StencilComp", (int)UnityEngine.Rendering.CompareFunction.NotEqual);
            return result;
        }
    }
}

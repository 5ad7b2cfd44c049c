// Stand-in for the Steve model mod: its body replacement, a blank model with one SkinnedMeshRenderer.
using UnityEngine;

namespace ModelReplacement;

public class MRSTEVE : BodyReplacementBase
{
    protected override GameObject LoadModel()
    {
        GameObject model = new() { name = "Steve" };
        model.AddComponent<SkinnedMeshRenderer>();
        return model;
    }
}

/*
 * Fills the material split outputs from the shared scene on its worker thread. All four spreads
 * are sized to the scene's material count, then slice i gets material i's name, shading model,
 * multilayer flag and a spread of its properties. Each property holds its value read as doubles
 * and the file names of the file textures connected to it.
 */
using fbxsdk;

using VVVV.PluginInterfaces.V2;

namespace VVVV.Nodes.FBX
{
    public unsafe partial class FBXMaterialSplitNode
    {
        /// <summary>Runs on the scene's worker: one slice per material of the scene, in the scene's order.</summary>
        private void FBXEvaluate()
        {
            var scene = this.FScene[0].Object;
            int count = scene->GetSrcObjectCount<FbxSurfaceMaterial>();
            // Every output is sized before the loop so the four spreads stay aligned. A scene with
            // no materials leaves all of them empty.
            this.FName.SliceCount = count;
            this.FShadModel.SliceCount = count;
            this.FMultilayer.SliceCount = count;
            this.FProp.SliceCount = count;
            for (int i = 0; i < count; i++)
            {
                var material = scene->GetSrcObject<FbxSurfaceMaterial>(i);
                this.FName[i] = material->GetName();
                this.FShadModel[i] = material->ShadingModel;
                this.FMultilayer[i] = material->MultiLayer;
                var properties = new Spread<MaterialProperty>();
                for (var p = material->GetFirstProperty(); p.IsValid(); p = material->GetNextProperty(p))
                {
                    var property = new MaterialProperty();
                    property.Name = p.GetName();
                    property.Values.AddRange(p.Get<double[]>());
                    for (int t = 0; t < p.GetSrcObjectCount<FbxFileTexture>(); t++)
                    {
                        property.TexturePaths.Add(p.GetSrcObject<FbxFileTexture>(t)->GetFileName());
                    }
                    // The spread grows by one slice for each valid property, in the material's
                    // property order.
                    properties.SliceCount++;
                    properties[properties.SliceCount - 1] = property;
                }
                this.FProp[i] = properties;
            }
        }
    }
}

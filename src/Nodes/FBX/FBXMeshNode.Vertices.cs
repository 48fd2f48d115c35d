/*
 * Turns the meshes found at a node path into vertex, shape and skinning streams on the scene's
 * worker. FBXEvaluateVertices walks Node Path from the root and collects mesh nodes, the whole
 * subtree when Recursive is set. It builds one vertex layout that covers every collected mesh,
 * then writes one vertex per polygon corner, the blend-shape offsets and the padded (binding id,
 * weight) pairs, filling one output slice per mesh. VertexLayout, MaterialNodeOffsets and
 * BoneBindingIdOffs are node state this pass fills, and VertsEvalFinished is set at the end of a
 * pass that did not stop on a bad path.
 */
namespace VVVV.Nodes.FBX
{
    using fbxsdk;
    using System;
    using System.Collections.Generic;
    using System.IO;
    using System.Linq;
    using VVVV.FBX;
    using VVVV.PluginInterfaces.V2;
    using VVVV.Utils.VMath;

    public partial class FBXMeshNode
    {
        /// <summary>
        /// Runs on the scene's worker: writes the triangles of the meshes at Node Path into the
        /// vertex, skinning and shape streams and fills the per-mesh outputs.
        /// </summary>
        private unsafe void FBXEvaluateVertices()
        {
            var scene = this.FScene[0].Object;
            var node = scene->GetRootNode();
            // Segments split on '/' with empty ones dropped, so "/Body//Arm" and "Body/Arm" reach
            // the same node and an empty path stays at the root. Each segment takes the first
            // child whose name matches exactly.
            foreach (var name in this.FNodePath[0].Split(new[] { '/' }, StringSplitOptions.RemoveEmptyEntries))
            {
                FbxNode* child = null;
                for (int i = 0; i < node->GetChildCount() && child == null; i++)
                {
                    if (node->GetChild(i)->GetName() == name) child = node->GetChild(i);
                }
                if (child == null)
                {
                    this.FError[0] = "No node at " + this.FNodePath[0];
                    // A missing segment sets Error and returns, leaving every other output and
                    // stream as it was.
                    return;
                }
                node = child;
            }
            var meshes = new List<IntPtr>();
            this.CollectMeshes(node, meshes);

            for (int i = 0; i < scene->GetSrcObjectCount<FbxSurfaceMaterial>(); i++)
            {
                string material = scene->GetSrcObject<FbxSurfaceMaterial>(i)->GetName();
                // Each material name maps to its scene index. For duplicate names the first index
                // is kept, and entries are never removed here, so they carry over between passes.
                if (!this.MaterialNodeOffsets.ContainsKey(material)) this.MaterialNodeOffsets.Add(material, i);
            }

            // Normals and tangents are made first, since the layout holds what any mesh has.
            int uvCount = 0;
            bool tangents = false;
            foreach (FbxNode* n in meshes)
            {
                var mesh = n->GetMesh();
                if (this.FCalcNorm[0]) mesh->GenerateNormals(true, false, this.FGenNormCW[0]);
                mesh->GenerateTangentsData(this.FTanLayer[0], this.FTanOverWrite[0]);
                var uvSets = new List<string>();
                mesh->GetUVSetNames(uvSets);
                // uvCount is the largest UV set count. With meshes of 1 and 2 sets the layout has
                // two TEXCOORD slots, and the one-set mesh writes zeros into the second.
                uvCount = Math.Max(uvCount, uvSets.Count);
                tangents |= mesh->GetElementTangent(0) != null;
            }

            this.VertexLayout.Clear();
            // These calls must match the order in which each vertex is written below. With one UV
            // set, no tangents and neither optional slot, Vertex Size is 12 + 12 + 8 + 4 * 4 = 48
            // bytes.
            this.InsertVertexLayout("POSITION", "R32G32B32_Float", 12, 0);
            this.InsertVertexLayout("NORMAL", "R32G32B32_Float", 12, 0);
            for (int i = 0; i < uvCount; i++) this.InsertVertexLayout("TEXCOORD", "R32G32_Float", 8, i);
            if (tangents)
            {
                this.InsertVertexLayout("TANGENT", "R32G32B32_Float", 12, 0);
                this.InsertVertexLayout("BINORMAL", "R32G32B32_Float", 12, 0);
            }
            if (this.FAllocPrevPos[0]) this.InsertVertexLayout("PREVPOS", "R32G32B32_Float", 12, 0);
            if (this.FAllocIID[0]) this.InsertVertexLayout("INSTANCEID", "R32_UInt", 4, 0);
            // The four id slots end every vertex: mesh index, scene material index, corner index
            // and flags.
            foreach (var id in new[] { "SUBSETID", "MATERIALID", "SUBSETVERTEXID", "FEATUREFLAGS" }) this.InsertVertexLayout(id, "R32_UInt", 4, 0);
            this.FVertexLayout.SliceCount = this.VertexLayout.Count;
            int c = 0;
            foreach (var component in this.VertexLayout.Values) this.FVertexLayout[c++] = component;
            this.FVertSize[0] = this.VertexLayout.Values.Sum(v => v.Size);

            this.VerticesThread = new MemoryStream();
            this.ShapesThread = new MemoryStream();
            this.SkinningThread = new MemoryStream();
            var vertices = new BinaryWriter(this.VerticesThread);
            var shapes = new BinaryWriter(this.ShapesThread);
            var weights = new List<List<Tuple<int, float>>>();
            foreach (var pin in new object[] { this.FMeshPath, this.FVertCount, this.FMeshOffs, this.FVertFlags, this.FHasUV, this.FUVLayers, this.FBBMin, this.FBBMax,
                this.FHasSkinning, this.FBoneBindings, this.FHasBlendShapes, this.FShapeMeta })
            {
                // Each per-mesh output is given one slice per mesh through reflection, so index m
                // is valid in all of them.
                pin.GetType().GetProperty("SliceCount").SetValue(pin, meshes.Count);
            }
            // Binding ids run on across meshes. If mesh 0 has 3 bindings it uses 0 to 2, and mesh
            // 1 starts at 3.
            this.BoneBindingIdOffs = 0;

            for (int m = 0; m < meshes.Count; m++)
            {
                var meshNode = (FbxNode*)meshes[m];
                var mesh = meshNode->GetMesh();
                var uvSets = new List<string>();
                mesh->GetUVSetNames(uvSets);
                var tangent = mesh->GetElementTangent(0);
                var binormal = mesh->GetElementBinormal(0);
                var materials = mesh->GetElementMaterial(0);

                // Each control point's (bone binding, weight) pairs, bindings counted over all meshes.
                var cpWeights = new List<Tuple<int, float>>[mesh->GetControlPointsCount()];
                var bindings = new Spread<SkinningBoneBinding>();
                for (int s = 0; s < mesh->GetSrcObjectCount<FbxSkin>(); s++)
                {
                    var skin = mesh->GetSrcObject<FbxSkin>(s);
                    for (int k = 0; k < skin->GetClusterCount(); k++)
                    {
                        var cluster = skin->GetCluster(k);
                        // Clusters without a link get no binding, and their weights are dropped.
                        if (cluster->GetLink() == null) continue;
                        var binding = this.BindBone(cluster, meshNode);
                        bindings.SliceCount++;
                        bindings[bindings.SliceCount - 1] = binding;
                        var indices = cluster->GetControlPointIndices();
                        var w = cluster->GetControlPointWeights();
                        for (int i = 0; i < indices.Length; i++)
                        {
                            int cp = (int)indices[i];
                            (cpWeights[cp] = cpWeights[cp] ?? new List<Tuple<int, float>>()).Add(Tuple.Create(this.BoneBindingIdOffs + bindings.SliceCount - 1, (float)w[i]));
                        }
                    }
                }
                this.BoneBindingIdOffs += bindings.SliceCount;

                // Bits: 1 for UVs, 2 for tangents, 4 for skinning, 8 for blend shapes. UVs plus
                // skinning gives 5.
                var flags = (uint)((uvSets.Count > 0 ? 1 : 0) | (tangent != null ? 2 : 0) | (bindings.SliceCount > 0 ? 4 : 0) | (mesh->GetSrcObjectCount<FbxBlendShape>() > 0 ? 8 : 0));
                var min = new Vector3D(double.MaxValue, double.MaxValue, double.MaxValue);
                var max = new Vector3D(double.MinValue, double.MinValue, double.MinValue);
                var cps = new List<int>();
                int pv = 0;
                // Mesh Offset is the number of vertices written for the earlier meshes, since
                // weights gains one entry per vertex.
                this.FMeshOffs[m] = weights.Count;
                for (int p = 0; p < mesh->GetPolygonCount(); p++)
                {
                    // pv is the running corner index of this mesh, used for the tangent, binormal
                    // and material element arrays.
                    for (int k = 0; k < mesh->GetPolygonSize(p); k++, pv++)
                    {
                        int cp = mesh->GetPolygonVertex(p, k);
                        var pos = mesh->GetControlPointAt(cp);
                        Vector3D normal;
                        mesh->GetPolygonVertexNormal(p, k, out normal);
                        if (this.FInvNorm[0]) normal = new Vector3D(-normal.x, -normal.y, -normal.z);
                        Write(vertices, pos.x, pos.y, pos.z, normal.x, normal.y, normal.z);
                        for (int i = 0; i < uvCount; i++)
                        {
                            Vector2D uv = new Vector2D();
                            bool unmapped;
                            // A slot past this mesh's own UV sets keeps the (0, 0) it starts with.
                            if (i < uvSets.Count) mesh->GetPolygonVertexUV(p, k, uvSets[i], out uv, out unmapped);
                            Write(vertices, uv.x, uv.y);
                        }
                        if (tangents)
                        {
                            // The layout has tangent slots if any mesh has tangents, so a mesh
                            // without them writes zeros to keep the stride.
                            Write(vertices, tangent != null ? tangent.GetDirectArray()[pv] : new double[3]);
                            Write(vertices, binormal != null ? binormal.GetDirectArray()[pv] : new double[3]);
                        }
                        if (this.FAllocPrevPos[0]) Write(vertices, pos.x, pos.y, pos.z);
                        if (this.FAllocIID[0]) vertices.Write(0u);
                        int local = materials != null ? (int)materials.GetDirectArray()[pv][0] : 0;
                        vertices.Write((uint)m);
                        // The mesh-local material index becomes a scene index through the
                        // material's name. An index outside the node's material count writes 0.
                        vertices.Write((uint)(local < meshNode->GetMaterialCount() ? this.MaterialNodeOffsets[meshNode->GetMaterial(local)->GetName()] : 0));
                        vertices.Write((uint)pv);
                        vertices.Write(flags);

                        min = new Vector3D(Math.Min(min.x, pos.x), Math.Min(min.y, pos.y), Math.Min(min.z, pos.z));
                        max = new Vector3D(Math.Max(max.x, pos.x), Math.Max(max.y, pos.y), Math.Max(max.z, pos.z));
                        cps.Add(cp);
                        // A vertex with no weights gets an empty list, so weights stays in step
                        // with the vertices written.
                        weights.Add(cpWeights[cp] ?? new List<Tuple<int, float>>());
                    }
                }

                // One offset per vertex for each target shape of each channel of each blend shape.
                int shapeCount = 0;
                // The shapes stream is shared by all meshes, so this is the byte offset where this
                // mesh's shapes begin.
                long firstShape = this.ShapesThread.Position;
                for (int b = 0; b < mesh->GetSrcObjectCount<FbxBlendShape>(); b++)
                {
                    var blendShape = mesh->GetSrcObject<FbxBlendShape>(b);
                    for (int ch = 0; ch < blendShape->GetBlendShapeChannelCount(); ch++)
                    {
                        var channel = blendShape->GetBlendShapeChannel(ch);
                        for (int t = 0; t < channel->GetTargetShapeCount(); t++, shapeCount++)
                        {
                            var shape = channel->GetTargetShape(t);
                            // Offsets follow the corners in cps, not the control points, so one
                            // shape takes cps.Count * 12 bytes; 300 corners give 3600 bytes.
                            foreach (int cp in cps)
                            {
                                Vector3D a = shape->GetControlPointAt(cp), o = mesh->GetControlPointAt(cp);
                                Write(shapes, a.x - o.x, a.y - o.y, a.z - o.z);
                            }
                        }
                    }
                }

                this.FMeshPath[m] = NodePath(meshNode);
                this.FVertCount[m] = cps.Count;
                this.FVertFlags[m] = flags;
                this.FHasUV[m] = uvSets.Count > 0;
                var layers = new Spread<string>();
                layers.SliceCount = uvSets.Count;
                for (int i = 0; i < uvSets.Count; i++) layers[i] = uvSets[i];
                this.FUVLayers[m] = layers;
                this.FBBMin[m] = min;
                this.FBBMax[m] = max;
                this.FHasSkinning[m] = bindings.SliceCount > 0;
                this.FBoneBindings[m] = bindings;
                this.FHasBlendShapes[m] = shapeCount > 0;
                // The arguments are the shapes' start offset, the bytes per shape and the shape
                // count.
                this.FShapeMeta[m] = new ShapeData((int)firstShape, cps.Count * 12, shapeCount);
            }

            // Each vertex gets Weight Count pairs, the heaviest first, summing to 1.
            var comparer = new WeightComparer();
            int weightCount = 0;
            for (int v = 0; v < weights.Count; v++)
            {
                // Each list is sorted heaviest first by WeightComparer and cut to the maximum
                // weights per vertex, with a negative maximum treated as 0.
                weights[v] = weights[v].OrderByDescending(x => x, comparer).Take(Math.Max(0, this.FMaxWpV[0])).ToList();
                // weightCount is the longest kept list, and every vertex is padded to it.
                weightCount = Math.Max(weightCount, weights[v].Count);
            }
            var skinning = new BinaryWriter(this.SkinningThread);
            foreach (var vertexWeights in weights)
            {
                // The kept weights are rescaled to sum to 1: keeping 0.5 and 0.3 out of 0.5, 0.3
                // and 0.2 writes 0.625 and 0.375. Padding pairs write id 0 with weight 0, as does
                // a zero sum.
                float sum = vertexWeights.Sum(x => x.Item2);
                for (int i = 0; i < weightCount; i++)
                {
                    skinning.Write(i < vertexWeights.Count ? vertexWeights[i].Item1 : 0);
                    skinning.Write(i < vertexWeights.Count && sum > 0 ? vertexWeights[i].Item2 / sum : 0f);
                }
            }
            this.FWeightCount[0] = weightCount;
            this.FError[0] = "";
            this.VertsEvalFinished = true;
        }

        private unsafe void CollectMeshes(FbxNode* node, List<IntPtr> meshes)
        {
            // A mesh node is collected before its children. Without Recursive, only the node the
            // path reached is checked.
            if (node->GetMesh() != null) meshes.Add((IntPtr)node);
            if (!this.FRecursive[0]) return;
            for (int i = 0; i < node->GetChildCount(); i++)
            {
                this.CollectMeshes(node->GetChild(i), meshes);
            }
        }

        /// <summary>The bone of a skin cluster with the cluster's matrices.</summary>
        private unsafe SkinningBoneBinding BindBone(FbxCluster* cluster, FbxNode* meshNode)
        {
            var link = cluster->GetLink();
            var binding = new SkinningBoneBinding();
            binding.NodePath = NodePath(link);
            foreach (FBXJoint joint in this.FScene[0].NodeHierarchy.JointTable.Values)
            {
                // BoneId takes the last joint whose node is the link, and keeps its default when
                // none matches.
                if (joint.AttachedNode == link) binding.BoneId = joint.Id;
            }
            binding.BoneTransform = cluster->GetTransformMatrix();
            binding.BoneTransformLink = cluster->GetTransformLinkMatrix();
            binding.BoneAssociateModel = cluster->GetTransformAssociateModelMatrix();
            binding.GeometricTransform = meshNode->GetGeometricTransform();
            binding.Parent = link->GetParent()->EvaluateGlobalTransform();
            // Geometric transform times cluster transform times the inverse of the link matrix.
            binding.InversePose = binding.GeometricTransform * binding.BoneTransform * VMath.Inverse(binding.BoneTransformLink);
            return binding;
        }

        /// <summary>The node's name and those of its ancestors below the root, joined by '/'.</summary>
        private static unsafe string NodePath(FbxNode* node)
        {
            string path = null;
            // The loop stops at the node without a parent, so the root's name is never included
            // and the root alone gives "".
            for (; node->GetParent() != null; node = node->GetParent())
            {
                path = path == null ? node->GetName() : node->GetName() + "/" + path;
            }
            return path ?? "";
        }

        private static void Write(BinaryWriter writer, params double[] values)
        {
            // Each value is narrowed from double to float32.
            foreach (var v in values) writer.Write((float)v);
        }

        /// <summary>
        /// Disposes the three streams this pass writes, skipping any that are null.
        /// </summary>
        private void ReleaseResources()
        {
            this.VerticesThread?.Dispose();
            this.ShapesThread?.Dispose();
            this.SkinningThread?.Dispose();
        }
    }
}

using System;
using System.Collections.Generic;
using System.Linq;

namespace WELROVO.BIM.Core.Geometry
{
    /// <summary>One polygon: an outer ring plus 0..m hole rings, all indices into the owning <see cref="FacetedSolid.Vertices"/>.</summary>
    /// <param name="Outer">Outer ring (index into vertices).</param>
    /// <param name="Holes">Inner rings (indices into vertices).</param>
    public sealed record FacetedFace(IReadOnlyList<int> Outer, IReadOnlyList<IReadOnlyList<int>> Holes);

    /// <summary>An indexed-face solid: a vertex table and faces that reference it.</summary>
    /// <param name="vertices">Solid vertices.</param>
    /// <param name="faces">Solid faces.</param>
    public sealed class FacetedSolid(IReadOnlyList<Vec3> vertices, IReadOnlyList<FacetedFace> faces)
    {
        /// <summary>
        /// Faces index into this list, so the two must stay paired; indices are not checked against
        /// its length.
        /// </summary>
        public IReadOnlyList<Vec3> Vertices { get; } = vertices;
        public IReadOnlyList<FacetedFace> Faces { get; } = faces;
    }

    /// <summary>
    /// Assembles per-part faceted geometry into one combined solid with
    /// a single shared vertex table.
    /// </summary>
    public sealed class FacetedSolidBuilder
    {
        private readonly List<Vec3> _vertices = new();
        private readonly List<FacetedFace> _faces = new();

        /// <summary>
        /// Appends one part's faces (referencing into its own <paramref name="vertices"/>) into the
        /// combined solid, offsetting each face's indices by the vertices already added so the
        /// faces reference the combined vertex table correctly.
        /// </summary>
        public void AddPart(IReadOnlyList<Vec3> vertices, IEnumerable<FacetedFace> faces)
        {
            if (vertices == null) throw new ArgumentNullException(nameof(vertices));
            if (faces == null) throw new ArgumentNullException(nameof(faces));

            // The offset is the vertex count before this part is appended; for example, with 8
            // vertices already present, local index 2 becomes 10.
            int offset = _vertices.Count;
            // Vertices are appended without merging duplicates, so shared corners between parts
            // stay separate entries.
            _vertices.AddRange(vertices);

            foreach (var face in faces)
            {
                var outer = face.Outer.Select(i => i + offset).ToArray();
                // Hole rings get the same offset as the outer ring, so all rings of a face keep
                // pointing at the same part's vertices.
                var holes = face.Holes.Select(h => (IReadOnlyList<int>)h.Select(i => i + offset).ToArray()).ToArray();
                _faces.Add(new FacetedFace(outer, holes));
            }
        }

        /// <summary>
        /// Build copies into arrays, so later AddPart calls do not change a solid already built.
        /// </summary>
        public FacetedSolid Build() => new(_vertices.ToArray(), _faces.ToArray());
    }
}

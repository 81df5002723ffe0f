using Rhino.Geometry;
using System;
using System.Drawing;
using System.Drawing.Drawing2D;  // For SmoothingMode

namespace Obsaria
{
    /// <summary>
    /// Miscellaneous shared helpers.
    /// </summary>
    internal static class Utilities
    {
        /// <summary>
        /// The order matters: unused vertices are culled after degenerate faces so vertices left
        /// without faces are dropped, and normals are rebuilt last so they match the final
        /// topology.
        /// </summary>
        public static void CleanMesh(Rhino.Geometry.Mesh mesh)
        {
            mesh.Faces.CullDegenerateFaces();
            mesh.Vertices.CullUnused();
            mesh.Vertices.CombineIdentical(true, true);
            mesh.RebuildNormals();
        }

        // Orients the output with respect to the reference (flips it when the
        // area-weighted normals disagree overall).
        public static void MatchOrientation(Rhino.Geometry.Mesh output, Rhino.Geometry.Mesh reference)
        {
            // Null or empty meshes are left unchanged.
            if (output == null || reference == null)
            {
                return;
            }

            if (output.Faces.Count == 0 || reference.Faces.Count == 0)
            {
                return;
            }

            // Face normals are computed on both meshes because the loop reads them by index.
            output.FaceNormals.ComputeFaceNormals();
            reference.FaceNormals.ComputeFaceNormals();

            int faceCount = output.Faces.Count;

            // Sample at most ~4000 faces — orientation is a global property,
            // so subsampling is fine and keeps ClosestMeshPoint queries cheap.
            int step      = Math.Max(1, faceCount / 4000);
            double dot    = 0;

            for (int fi = 0; fi < faceCount; fi += step)
            {
                Point3d centre = output.Faces.GetFaceCenter(fi);

                // Last param = maximumDistance (0 = unbounded)
                MeshPoint mp = reference.ClosestMeshPoint(centre, 0);
                // A face with no closest point is skipped, so it neither adds to nor subtracts
                // from the vote.
                if (mp == null) continue;

                Vector3f a = output.FaceNormals[fi];
                Vector3f b = reference.FaceNormals[mp.FaceIndex];

                // Each sampled face votes with its normal agreement scaled by area, so large faces
                // count most; an all-zero sum leaves the mesh unflipped.
                dot += ((double)a.X * b.X + (double)a.Y * b.Y + (double)a.Z * b.Z)
                     * FaceArea(output, fi);   // weight by face area
            }

            if (dot < 0)
            {
                // Only a clearly negative total flips the mesh, reversing the faces together with
                // the vertex and face normals.
                output.Flip(true, true, true);
            }
        }

        /// <summary>
        /// A quad is split along the A–C diagonal into two triangles; this is exact only when the
        /// quad is planar.
        /// </summary>
        private static double FaceArea(Rhino.Geometry.Mesh mesh, int faceIndex)
        {
            MeshFace face = mesh.Faces[faceIndex];
            Point3d p0 = mesh.Vertices.Point3dAt(face.A);
            Point3d p1 = mesh.Vertices.Point3dAt(face.B);
            Point3d p2 = mesh.Vertices.Point3dAt(face.C);

            double area = 0.5 * Vector3d.CrossProduct(p1 - p0, p2 - p0).Length;

            if (face.IsQuad)
            {
                Point3d p3 = mesh.Vertices.Point3dAt(face.D);
                area += 0.5 * Vector3d.CrossProduct(p2 - p0, p3 - p0).Length;
            }

            return area;
        }

        /// <summary>
        /// Creates a GraphicsPath representing a rounded rectangle.
        /// </summary>
        private static GraphicsPath CreateRoundedRectanglePath(RectangleF rect, float cornerRadius)
        {
            GraphicsPath path = new GraphicsPath();

            // A zero or negative radius falls back to a square-cornered rectangle.
            if (cornerRadius <= 0)
            {
                // No rounding, just a simple rectangle
                path.AddRectangle(rect);
                return path;
            }

            // The arcs assume the diameter fits inside the rect; with the defaults, 8 px against a
            // 23 px rect.
            float diameter = cornerRadius * 2;
            SizeF sizeForCorner = new SizeF(diameter, diameter);
            RectangleF arcRect = new RectangleF(rect.Location, sizeForCorner);

            // top-left arc from 180 degrees, sweeping 90
            path.AddArc(arcRect, 180, 90);

            // top-right arc from 270 degrees
            arcRect.X = rect.Right - diameter;
            path.AddArc(arcRect, 270, 90);

            // bottom-right arc from 0 degrees
            arcRect.Y = rect.Bottom - diameter;
            path.AddArc(arcRect, 0, 90);

            // bottom-left arc from 90 degrees
            arcRect.X = rect.Left;
            path.AddArc(arcRect, 90, 90);

            // close the path to connect the final arc back to the start
            path.CloseFigure();

            return path;
        }

        /// <summary>
        /// Generate an icon bitmap from text with a background shape.
        /// </summary>
        /// <param name="str">The text to display (e.g. "AF").</param>
        /// <param name="componentType">The component type, which selects the background colour.</param>
        /// <param name="size">Bitmap size (square). Use 24 for normal icons, 48 for “expanded” icons, etc.</param>
        /// <param name="fontName">Font family to use, defaults to Segoe UI which is modern</param>
        /// <param name="textHint">The levels of hinting which calcuate how the text is rendered.</param>
        /// <returns>A Bitmap that Grasshopper can use for IconDisplayMode.Icon.</returns>
        public static Bitmap GenerateIconFromText(
            string str,
            ComponentType componentType = ComponentType.General,
            int size = 24,
            string fontName = "Segoe UI",
            System.Drawing.Text.TextRenderingHint textHint = System.Drawing.Text.TextRenderingHint.ClearTypeGridFit)
        {
            // The caller owns the returned bitmap and must dispose it.
            IconSettings settings = new IconSettings(componentType);

            // Create the bitmap
            Bitmap bmp = new Bitmap(size, size);

            using (Graphics g = Graphics.FromImage(bmp))
            {
                // Configure anti-aliasing
                g.SmoothingMode = SmoothingMode.AntiAlias;
                g.InterpolationMode = System.Drawing.Drawing2D.InterpolationMode.HighQualityBicubic;
                g.PixelOffsetMode = System.Drawing.Drawing2D.PixelOffsetMode.HighQuality;
                g.TextRenderingHint = textHint;

                // Clear the background
                g.Clear(Color.Transparent);

                // Draw a “rounded rectangle” path
                using (GraphicsPath roundedRect = CreateRoundedRectanglePath(new RectangleF(0.5f, 0.5f, size-1, size-1), settings.CornerRadius))
                using (Brush fillBrush = new SolidBrush(settings.BackgroundColour))
                {
                    g.FillPath(fillBrush, roundedRect);
                }

                // Prepare the font and brush
                using (Font scaledFont = new Font(fontName, size, FontStyle.Regular, GraphicsUnit.Pixel))
                using (Brush textBrush = new SolidBrush(settings.TextColour))
                {
                    // Measure text with this unscaled font
                    SizeF textSize = g.MeasureString(str, scaledFont);

                    // Calculate how large the text is relative to the icon
                    if (textSize.Width > 0 && textSize.Height > 0)
                    {
                        // Ensure the text fits within the allocated area about ~95% of the bitmap
                        float textScaleFactor = (size * 0.95f) / textSize.Width;
                        float heightLimit = (size * 0.95f) / textSize.Height;
                        // The tighter of the two limits is used, so the text keeps its aspect
                        // ratio; for 24 px and text measuring 40x32, min(0.57, 0.71) = 0.57.
                        textScaleFactor = Math.Min(textScaleFactor, heightLimit);

                        // Measure the scaled dimensions.
                        float scaledWidth = textSize.Width * textScaleFactor;
                        float scaledHeight = textSize.Height * textScaleFactor;

                        // Calculate the point to center horizontally
                        float originX = (size - scaledWidth) / 2f;
                        // Calculate the point to center vertically 
                        float originY = (size - scaledHeight) / 2f;

                        // Save the current graphics state
                        GraphicsState previousState = g.Save();

                        // Translate the drawing origin to the computed position.
                        g.TranslateTransform(originX, originY);

                        // Apply the uniform scale.
                        g.ScaleTransform(textScaleFactor, textScaleFactor);

                        // Draw the text at the new origin (0,0) using the unscaled font.
                        g.DrawString(str, scaledFont, textBrush, 0, 0);

                        // Restore the graphics state so subsequent drawing is unaffected.
                        g.Restore(previousState);
                    }
                }
            }

            return bmp;
        }
    }
}

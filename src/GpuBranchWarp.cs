/*
 * Warps WPF images on the GPU with pixel shaders compiled at runtime and driven by a displacement
 * texture. Present takes forward offsets for a (columns+1)×(rows+1) grid of nodes in unit
 * coordinates and inverts that piecewise-linear map on the CPU. It packs the inverse offsets as
 * 16-bit fixed point into the field bitmap, which every view from Create samples through
 * fieldBrush. Each effect's Range constant scales the decoded values, so Rest can switch the warp
 * off without rewriting the bitmap. TryCreate compiles the shaders, Release detaches one view, and
 * Dispose tears down the rest.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Media;
using System.Windows.Media.Effects;
using System.Windows.Media.Imaging;

namespace DesktopFir
{
    internal sealed class GpuBranchWarp
    {
        /// <summary>
        /// Not readonly: a Lazy whose factory throws caches that exception, so RetryFailedShader
        /// must replace these fields to compile again.
        /// </summary>
        static Lazy<PixelShader> shader = new Lazy<PixelShader>(Compile);
        static Lazy<PixelShader> clippedShader = new Lazy<PixelShader>(() => Compile(true));
        static Lazy<PixelShader> litShader = new Lazy<PixelShader>(() => Compile(false, true));
        /// <summary>
        /// Exception text from the last failed TryCreate, shared by all instances. It is null after
        /// a success or a reset.
        /// </summary>
        internal static string LastFailure;
        /// <summary>
        /// Largest representable displacement in unit texture coordinates: 32768 steps each way
        /// cover ±0.5.
        /// </summary>
        const double DisplacementLimit = 0.5;

        /// <summary>
        /// These delegates call ID3DBlob's GetBufferPointer and GetBufferSize through the COM
        /// vtable, at slots 3 and 4 after the three IUnknown methods.
        /// </summary>
        [UnmanagedFunctionPointer(CallingConvention.StdCall)]
        delegate IntPtr BlobPointer(IntPtr self);
        [UnmanagedFunctionPointer(CallingConvention.StdCall)]
        delegate UIntPtr BlobSize(IntPtr self);

        [DllImport("d3dcompiler_47.dll", CharSet = CharSet.Ansi, CallingConvention = CallingConvention.StdCall)]
        static extern int D3DCompile(byte[] source, UIntPtr length, string name, IntPtr defines, IntPtr include, string entry, string target, uint flags, uint flags2, out IntPtr code, out IntPtr errors);

        sealed class SamplerSlot { public Size Size; public BitmapCacheBrush Brush; }

        /// <summary>
        /// Wraps a brush in a BitmapCacheBrush of an Image rendered at the size the shader reads,
        /// rebuilding it only when that size changes. The field is cached at its own pixel size
        /// with nearest-neighbor scaling, so its split-byte texels are copied one to one. A null
        /// source gives null, which SetSamplers treats as no alpha, and a view with zero size gets
        /// the raw brush back.
        /// </summary>
        Brush SamplerFor(ImageBrush source, Image effectView)
        {
            if (source == null) return null;
            Size target = ReferenceEquals(source, fieldBrush) ? new Size(field.PixelWidth, field.PixelHeight) : new Size(effectView.ActualWidth, effectView.ActualHeight);
            if (target.Width <= 0.0 || target.Height <= 0.0) return source;
            // Keyed weakly on the brush, so an entry lives only as long as its source brush does.
            SamplerSlot slot = samplers.GetValue(source, key => new SamplerSlot());
            if (slot.Brush != null && slot.Size == target) return slot.Brush;
            // The image is never added to a visual tree, so layout is run by hand to give it the
            // target size before it is cached.
            Image cached = new Image { Width = target.Width, Height = target.Height, Stretch = Stretch.Fill, IsHitTestVisible = false, CacheMode = new BitmapCache(1.0) };
            cached.SetBinding(Image.SourceProperty, new Binding("ImageSource") { Source = source, Mode = BindingMode.OneWay });
            RenderOptions.SetBitmapScalingMode(cached, ReferenceEquals(source, fieldBrush) ? System.Windows.Media.BitmapScalingMode.NearestNeighbor : System.Windows.Media.BitmapScalingMode.Linear);
            cached.Measure(target);
            cached.Arrange(new Rect(new Point(), target));
            cached.UpdateLayout();
            slot.Size = target;
            slot.Brush = new BitmapCacheBrush(cached);
            // Weak references let Dispose reach each cached image without keeping it alive. Dead
            // entries are pruned once 64 are held.
            if (samplerBrushes.Count >= 64)
                samplerBrushes.RemoveAll(reference => !reference.IsAlive);
            samplerBrushes.Add(new WeakReference(slot.Brush));
            return slot.Brush;
        }

        sealed class WarpEffect : ShaderEffect
        {
            static readonly DependencyProperty InputProperty = RegisterPixelShaderSamplerProperty("Input", typeof(WarpEffect), 0, SamplingMode.Bilinear);
            static readonly DependencyProperty FieldProperty = RegisterPixelShaderSamplerProperty("Field", typeof(WarpEffect), 1, SamplingMode.Bilinear);
            static readonly DependencyProperty AlphaProperty = RegisterPixelShaderSamplerProperty("Alpha", typeof(WarpEffect), 2, SamplingMode.Bilinear);
            /// <summary>
            /// Grid holds the node count per axis, and the constructor sets it. Range multiplies
            /// the decoded signed steps, and a zero Range means no warp.
            /// </summary>
            static readonly DependencyProperty GridProperty = DependencyProperty.Register("Grid", typeof(Point), typeof(WarpEffect), new UIPropertyMetadata(new Point(40.0, 56.0), PixelShaderConstantCallback(0)));
            static readonly DependencyProperty RangeProperty = DependencyProperty.Register("Range", typeof(Point), typeof(WarpEffect), new UIPropertyMetadata(new Point(), PixelShaderConstantCallback(1)));
            internal Point Range { set { SetValue(RangeProperty, value); } }
            /// <summary>
            /// Called on each size change with samplers rebuilt for the new size. A null alpha
            /// leaves the previous alpha sampler in place.
            /// </summary>
            internal void SetSamplers(Brush input, Brush field, Brush alpha)
            {
                SetValue(InputProperty, input); UpdateShaderValue(InputProperty);
                SetValue(FieldProperty, field); UpdateShaderValue(FieldProperty);
                if (alpha != null) { SetValue(AlphaProperty, alpha); UpdateShaderValue(AlphaProperty); }
            }
            internal void ReleaseSamplers()
            {
                ClearValue(InputProperty);
                ClearValue(FieldProperty);
                ClearValue(AlphaProperty);
            }
            /// <summary>
            /// The raw brushes serve until the first SizeChanged swaps in cached ones. Pushing
            /// Range uploads its zero default, so a new view starts unwarped until the next
            /// Present.
            /// </summary>
            internal WarpEffect(PixelShader shader, Brush field, Point grid, Brush alpha, Brush texture)
            {
                PixelShader = shader;
                SetValue(InputProperty, texture); SetValue(FieldProperty, field); SetValue(GridProperty, grid);
                UpdateShaderValue(InputProperty); UpdateShaderValue(FieldProperty); UpdateShaderValue(GridProperty); UpdateShaderValue(RangeProperty);
                if (alpha != null) { SetValue(AlphaProperty, alpha); UpdateShaderValue(AlphaProperty); }
            }
        }
        readonly int columns, rows;
        readonly List<WarpEffect> effects = new List<WarpEffect>();
        /// <summary>
        /// Handler for each view from Create, kept so that Release can unsubscribe it.
        /// </summary>
        readonly Dictionary<Image, SizeChangedEventHandler> viewHandlers = new Dictionary<Image, SizeChangedEventHandler>();
        readonly List<WeakReference> samplerBrushes = new List<WeakReference>();
        readonly ConditionalWeakTable<ImageBrush, SamplerSlot> samplers = new ConditionalWeakTable<ImageBrush, SamplerSlot>();
        /// <summary>
        /// field is the buffer fieldBrush shows. spare is created only when field is found locked.
        /// </summary>
        WriteableBitmap field, spare;
        readonly ImageBrush fieldBrush;
        readonly int[] encoded;
        readonly Vector[] inverse;
        bool displaced;
        static PixelShader Compile() { return Compile(false); }
        /// <summary>
        /// Each output point uv samples the picture at uv plus the decoded inverse offset. The
        /// inside mask zeroes anything read outside the unit square. The clipped variant multiplies
        /// by the auxiliary sampler's alpha at the same point. The lit variant masks that sampler
        /// by the leaf alpha and lays it over the leaf with the premultiplied over operator.
        /// </summary>
        static PixelShader Compile(bool clipped, bool compositeLight = false)
        {
            // cell runs from 0 to grid. Adding 1.5 and dividing by grid+3 lands on the texel just
            // past the border, halving x picks the high-byte half, and adding .5 reaches the
            // matching low byte. The decode is linear, so bilinear filtering still interpolates
            // the 16-bit value. For example, bytes 153 and 154 give 153*256+154−32768 = 6554
            // steps.
            string source = (clipped || compositeLight ? "sampler2D auxiliary:register(s2);\n" : "") + @"
sampler2D picture:register(s0);
sampler2D motion:register(s1);
float2 grid:register(c0);
float2 range:register(c1);
float2 displacement(float2 cell) {
    float2 map=(cell+1.5)/(grid+3);
    map.x*=.5;
    float2 high=tex2D(motion,map).rg;
    float2 low=tex2D(motion,map+float2(.5,0)).rg;
    return (high*65280+low*255-32768)*range;
}
float4 main(float2 uv:TEXCOORD):COLOR {
    float2 q=uv+displacement(uv*grid);
    float inside=(q.x>=0)*(q.y>=0)*(q.x<=1)*(q.y<=1);
    float4 leaf=tex2D(picture,q);
    " + (compositeLight
        ? "float4 light=tex2D(auxiliary,q)*leaf.a; return (light+leaf*(1-light.a))*inside"
        : (clipped ? "return leaf*tex2D(auxiliary,q).a*inside" : "return leaf*inside")) + @";
}";
            byte[] data = Encoding.ASCII.GetBytes(source);
            IntPtr blob = IntPtr.Zero, messages = IntPtr.Zero;
            try
            {
                int result = D3DCompile(data, new UIntPtr((uint)data.Length), "TreeWarp", IntPtr.Zero, IntPtr.Zero, "main", "ps_2_0", 1u << 15 /*O3*/, 0, out blob, out messages);
                // Compiler messages become the exception text when present. Otherwise the failing
                // HRESULT is thrown.
                if (result < 0)
                {
                    if (messages != IntPtr.Zero)
                    {
                        BlobPointer text = (BlobPointer)Marshal.GetDelegateForFunctionPointer(Marshal.ReadIntPtr(Marshal.ReadIntPtr(messages), 3 * IntPtr.Size), typeof(BlobPointer));
                        throw new InvalidOperationException(Marshal.PtrToStringAnsi(text(messages)));
                    }
                    Marshal.ThrowExceptionForHR(result);
                }
                BlobPointer pointer = (BlobPointer)Marshal.GetDelegateForFunctionPointer(Marshal.ReadIntPtr(Marshal.ReadIntPtr(blob), 3 * IntPtr.Size), typeof(BlobPointer));
                BlobSize size = (BlobSize)Marshal.GetDelegateForFunctionPointer(Marshal.ReadIntPtr(Marshal.ReadIntPtr(blob), 4 * IntPtr.Size), typeof(BlobSize));
                byte[] bytes = new byte[checked((int)size(blob).ToUInt64())];
                Marshal.Copy(pointer(blob), bytes, 0, bytes.Length);
                PixelShader shader = new PixelShader();
                using (MemoryStream stream = new MemoryStream(bytes))
                    shader.SetStreamSource(stream);
                shader.Freeze();
                return shader;
            }
            finally
            {
                // Both blobs belong to this call and are released on success and failure alike.
                if (blob != IntPtr.Zero) Marshal.Release(blob);
                if (messages != IntPtr.Zero) Marshal.Release(messages);
            }
        }

        /// <summary>
        /// Forces all three shaders so that any compile failure shows up here rather than in
        /// Create. Out-of-memory and thread-abort exceptions are rethrown, and any other failure is
        /// recorded and returns null.
        /// </summary>
        internal static GpuBranchWarp TryCreate(int columns, int rows)
        {
            try
            {
                var ignored = shader.Value;
                var clippedIgnored = clippedShader.Value;
                var litIgnored = litShader.Value;
                GpuBranchWarp created = new GpuBranchWarp(columns, rows);
                LastFailure = null;
                return created;
            }
            catch (Exception ex)
            {
                if (ex is OutOfMemoryException || ex is System.Threading.ThreadAbortException) throw;
                LastFailure = ex.ToString(); return null;
            }
        }

        /// <summary>
        /// Acts only after a recorded failure, so the next TryCreate compiles again instead of
        /// rethrowing the cached exception.
        /// </summary>
        internal static bool RetryFailedShader()
        {
            if (LastFailure == null) return false;
            shader = new Lazy<PixelShader>(Compile); clippedShader = new Lazy<PixelShader>(() => Compile(true)); litShader = new Lazy<PixelShader>(() => Compile(false, true)); LastFailure = null; return true;
        }

        private GpuBranchWarp(int columns, int rows)
        {
            this.columns = columns; this.rows = rows;
            // Each half is columns+3 by rows+3 texels: one per node plus a border ring that
            // repeats the edge nodes, so bilinear reads at the extremes never cross into the other
            // half. High bytes sit on the left and low bytes on the right.
            field = new WriteableBitmap(2 * (columns + 3), rows + 3, 96, 96, PixelFormats.Bgra32, null);
            encoded = new int[field.PixelWidth * field.PixelHeight];
            // Initialize both halves to zero displacement. The left-hand range is
            // ±0.5 in 1/65536 steps; the right-hand byte holds the sub-steps.
            for (int y = 0; y < rows + 3; y++)
                for (int x = 0; x < columns + 3; x++)
                {
                    int index = y * field.PixelWidth + x;
                    // Red and green hold the high bytes for x and y. 0x80 is 128, and 128·256 =
                    // 32768 decodes to zero.
                    encoded[index] = unchecked((int)0xFF808000);
                    encoded[index + columns + 3] = unchecked((int)0xFF000000);
                }
            field.WritePixels(new Int32Rect(0, 0, field.PixelWidth, field.PixelHeight), encoded, field.PixelWidth * 4, 0);
            inverse = new Vector[(columns + 1) * (rows + 1)];
            fieldBrush = new ImageBrush(field) { Stretch = Stretch.Fill };
        }

        internal System.Windows.Controls.Image Create(ImageBrush texture)
        {
            return Create(texture, null);
        }

        internal System.Windows.Controls.Image Create(ImageBrush texture, ImageBrush alpha)
        {
            return Create(texture, alpha, false);
        }

        /// <summary>
        /// Uses the lit shader when asked, or otherwise the clipped one whenever alpha is given.
        /// The view's Source follows the texture so that it lays out at that size.
        /// </summary>
        internal System.Windows.Controls.Image Create(ImageBrush texture, ImageBrush alpha, bool compositeLight)
        {
            WarpEffect effect = new WarpEffect(compositeLight ? litShader.Value : alpha == null ? shader.Value : clippedShader.Value, fieldBrush, new Point(columns, rows), alpha, texture);
            effects.Add(effect);
            Image view = new Image { Stretch = Stretch.Fill, IsHitTestVisible = false, Effect = effect };
            SizeChangedEventHandler sizeChanged = delegate { effect.SetSamplers(SamplerFor(texture, view), SamplerFor(fieldBrush, view), SamplerFor(alpha, view)); };
            view.SizeChanged += sizeChanged;
            viewHandlers.Add(view, sizeChanged);
            view.SetBinding(Image.SourceProperty, new Binding("ImageSource") { Source = texture });
            RenderOptions.SetBitmapScalingMode(view, System.Windows.Media.BitmapScalingMode.LowQuality);
            return view;
        }

        /// <summary>
        /// Undoes Create for one view and removes its effect, so Present and Rest stop updating it.
        /// A null view, or one not made here, is tolerated.
        /// </summary>
        internal void Release(FrameworkElement view)
        {
            WarpEffect effect = view == null ? null : view.Effect as WarpEffect;
            Image view2 = view as Image;
            if (view2 != null && viewHandlers.ContainsKey(view2))
            {
                view2.SizeChanged -= viewHandlers[view2];
                viewHandlers.Remove(view2);
            }
            if (view != null)
            {
                view.Effect = null;
                view.CacheMode = null;
                BindingOperations.ClearAllBindings(view);
            }
            if (view2 != null) view2.Source = null;
            if (effect != null) { effect.ReleaseSamplers(); effects.Remove(effect); }
        }

        internal void Dispose()
        {
            // The keys are copied first because Release removes entries from viewHandlers.
            var ownedViews = new List<Image>(viewHandlers.Keys);
            foreach (var view in ownedViews) Release(view);
            foreach (var effect in effects) effect.ReleaseSamplers();
            effects.Clear();
            foreach (var reference in samplerBrushes)
            {
                var brush = reference.Target as BitmapCacheBrush;
                if (brush == null) continue;
                var target = brush.Target as Image;
                if (target != null)
                {
                    BindingOperations.ClearAllBindings(target);
                    target.Source = null;
                    target.CacheMode = null;
                }
                brush.Target = null;
            }
            samplerBrushes.Clear();
            fieldBrush.ImageSource = null;
            // Present dereferences field, so it cannot run after this.
            field = spare = null;
        }

        /// <summary>
        /// Returns false and keeps the previous frame on screen when neither buffer can be locked
        /// without waiting.
        /// </summary>
        internal bool Present(Vector[] offsets)
        {
            // `field` is the sampler registered by the created WPF views. Rendering
            // into the spare buffer and swapping only after a successful lock keeps
            // the old frame live when the UI thread owns the first buffer.
            if (!field.TryLock(new Duration(TimeSpan.Zero)))
            {
                // The full rewrite below covers every texel, so a new spare needs no initial
                // contents. After the swap, the finally block unlocks the new field.
                if (spare == null) spare = new WriteableBitmap(2 * (columns + 3), rows + 3, 96, 96, PixelFormats.Bgra32, null);
                if (!spare.TryLock(new Duration(TimeSpan.Zero))) return false;
                WriteableBitmap front = field; field = spare; spare = front;
            }
            try
            {
                // Invert the underlying piecewise-linear vector field.
            for (int y = 0; y <= rows; y++)
                for (int x = 0; x <= columns; x++)
                {
                        // Newton's method solves q + s(q) = anchor, where s comes from Sample. The
                        // result q − anchor makes the shader at anchor read point q, so q appears
                        // moved by s(q). It stops after 6 steps or once the absolute error sum
                        // drops under 1e-7.
                        Point anchor = new Point(x / (double)columns, y / (double)rows), q = anchor;
                        for (int i = 0; i < 6; i++)
                        {
                            Vector gradientX, gradientY;
                            Vector error = q + Sample(offsets, q, out gradientX, out gradientY) - anchor;
                            if (Math.Abs(error.X) + Math.Abs(error.Y) < 1e-7) break;
                            // These are the entries of the Jacobian of q + s(q), and the else
                            // branch applies its inverse to the error.
                            double a = 1.0 + gradientX.X, b = gradientY.X, c = gradientX.Y, d = 1.0 + gradientY.Y;
                            double denominator = a * d - b * c;
                            // A near-singular Jacobian falls back to a damped step.
                            if (Math.Abs(denominator) < .05) q = q - error * .5;
                            else q = q - new Vector((d * error.X - b * error.Y) / denominator, (a * error.Y - c * error.X) / denominator);
                }
                int index = y * (columns + 1) + x;
                    inverse[index] = q - anchor;
                }
            for (int y = 0; y < rows + 3; y++)
                for (int x = 0; x < columns + 3; x++)
                {
                    // Texel (x, y) takes node (y−1, x−1) clamped to the grid, which builds the
                    // border ring. sourceX is the row and sourceY is the column.
                    int sourceX = Math.Max(0, Math.Min(rows, y - 1)), sourceY = Math.Max(0, Math.Min(columns, x - 1));
                    Vector offset = inverse[sourceX * (columns + 1) + sourceY];
                    // 32768 means zero, and values beyond ±0.5 clamp. For example, an offset of
                    // 0.1 becomes 39322, stored as high byte 153 and low byte 154.
                    int fixedX = Math.Max(0, Math.Min(65535, 32768 + (int)Math.Round(offset.X * 32768 / DisplacementLimit)));
                    int fixedY = Math.Max(0, Math.Min(65535, 32768 + (int)Math.Round(offset.Y * 32768 / DisplacementLimit)));
                    int pixel = y * field.PixelWidth + x;
                    // A Bgra32 int is 0xAARRGGBB, so x goes to red and y to green, matching .rg in
                    // the shader.
                    encoded[pixel] = unchecked((int)(0xFF000000 | ((fixedX >> 8) << 16) | ((fixedY >> 8) << 8)));
                    encoded[pixel + columns + 3] = unchecked((int)(0xFF000000 | ((fixedX & 255) << 16) | ((fixedY & 255) << 8)));
                }
            field.WritePixels(new Int32Rect(0, 0, field.PixelWidth, field.PixelHeight), encoded, field.PixelWidth * 4, 0);
            foreach (WarpEffect effect in effects)
                effect.Range = new Point(DisplacementLimit / 32768, DisplacementLimit / 32768);
            }
            finally { field.Unlock(); }
            // The shared brush is repointed only after a swap, so every view sees the new buffer.
            if (!ReferenceEquals(fieldBrush.ImageSource, field))
                fieldBrush.ImageSource = field;
            displaced = true;
            return true;
        }

        /// <summary>
        /// Splits each cell along its anti-diagonal into two triangles with barycentric weights, so
        /// the field is linear inside each triangle. dx and dy are constant there and scaled by
        /// columns and rows into unit coordinates. q is clamped first, and the caps on column and
        /// row make q = 1 use the last cell.
        /// </summary>
        Vector Sample(Vector[] offsets, Point q, out Vector dx, out Vector dy)
        {
            double x = Math.Max(0.0, Math.Min(1.0, q.X)) * columns, y = Math.Max(0.0, Math.Min(1.0, q.Y)) * rows;
            int column = Math.Min(columns - 1, (int)x), row = Math.Min(rows - 1, (int)y);
            int a = row * (columns + 1) + column;
            int b = a + 1, c = a + columns + 1, d = c + 1;
            double u = x - column, v = y - row;
            Vector s;
            if (u + v <= 1.0) { s = (1.0 - u - v) * offsets[a] + u * offsets[b] + v * offsets[c]; dx = (offsets[b] - offsets[a]) * columns; dy = (offsets[c] - offsets[a]) * rows; }
            else { s = (1.0 - v) * offsets[b] + (1.0 - u) * offsets[c] + (u + v - 1.0) * offsets[d]; dx = (offsets[d] - offsets[c]) * columns; dy = (offsets[d] - offsets[b]) * rows; }
            // Clamped derivatives are zero outside the unit square.
            if (q.X < 0.0 || q.X > 1.0) dx = new Vector();
            if (q.Y < 0.0 || q.Y > 1.0) dy = new Vector();
            return s;
        }

        /// <summary>
        /// Zeroes every Range but leaves the bitmap as it is, so the next Present restores the
        /// warp.
        /// </summary>
        internal void Rest()
        {
            if (!displaced) return;
            foreach (WarpEffect effect in effects) effect.Range = new Point();
            displaced = false;
        }
    }
}

/*
 * Draws 2D graphics calls (images, text, lines and filled rectangles) with OpenGL ES 2.0. Each
 * call becomes a small quad mesh in clip space, and consecutive meshes that share a material are
 * merged into one indexed draw call. Each frame starts with BeginScene, which runs queued actions,
 * resets the counters and rebuilds the pixel-to-clip matrix; EndScene draws whatever batch is
 * still pending. Each image gets its own texture-backed material, cached until the image is
 * disposed, and text uses one glyph atlas per integer font size. Each Draw activates its program,
 * points vertex attributes at pinned managed arrays, enables alpha blending and draws triangles.
 */
using System;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.Reactive.Disposables;
using System.Drawing;
using OpenTK.Graphics.ES20;
using System.Runtime.InteropServices;
using Android.Graphics;
using System.Linq;
using Color = System.Drawing.Color;
using PointF = System.Drawing.PointF;
using Bitmap = Android.Graphics.Bitmap;
using PixelFormat = OpenTK.Graphics.ES20.PixelFormat;

namespace TORVITRO
{
	class GGOpenglGraphics : Graphics, IDisposable
	{
		/// <summary>
		/// Releases the three shader programs and every image texture registered in disposables.
		/// </summary>
		public void Dispose()
		{
			disposables.Dispose();
		}

		#region Drawing
		/// <summary>
		/// Material of the batch waiting in cacheMesh, or null when nothing is pending. A batch
		/// keeps growing while consecutive DrawMesh calls pass this same material instance.
		/// </summary>
		Material cacheMaterial = null;
		/// <summary>
		/// Collects the vertices of the current batch. Its default quad is discarded by the Reset
		/// in the first DrawMesh, because cacheMaterial starts out null.
		/// </summary>
		Mesh cacheMesh = new Mesh();
		/// <summary>
		/// One textured material per image. The entry is removed by a callback that GetMaterial
		/// registers on the image's own disposables.
		/// </summary>
		readonly Dictionary<Image, TexturedMaterial> images = new Dictionary<Image, TexturedMaterial>();
		/// <summary>
		/// Keyed by the font size truncated to an integer, so sizes 12.0 and 12.7 share one atlas.
		/// </summary>
		readonly Dictionary<int, TextMaterial> fonts = new Dictionary<int, TextMaterial>();
		/// <summary>
		/// Maps logical pixel coordinates to clip space. It is rebuilt in each BeginScene, and
		/// every mesh passes through it before reaching DrawMesh.
		/// </summary>
		GGMatrix matrix = new GGMatrix();
		float density = 1;
		CompositeDisposable disposables = new CompositeDisposable();

		/// <summary>
		/// Counts real GL draws in the frame, while drawCallsTotal counts DrawMesh requests. Their
		/// ratio shows how well batching works.
		/// </summary>
		int drawCallsNumber = 0;
		int drawCallsTotal = 0;

		/// <summary>
		/// Work queued from any thread. It runs on the rendering thread at the start of the next
		/// BeginScene, which lets disposal callbacks defer GL calls.
		/// </summary>
		readonly ConcurrentQueue<Action> invokeActions = new ConcurrentQueue<Action>();

		/// <summary>
		/// Shared by DrawLine and FillRectangle. Because both use this one instance, their quads
		/// batch together.
		/// </summary>
		ColoredMaterial coloredMaterial;
		/// <summary>
		/// Scratch quad reused by DrawImage, DrawLine and FillRectangle. Reuse works because
		/// DrawMesh copies its vertices into cacheMesh before the next call overwrites them.
		/// </summary>
		Mesh mesh;
		public GGOpenglGraphics()
		{
			// Each Program compiles and links shaders here, so a GL context must be current when
			// this object is constructed.
			disposables.Add(coloredProgram = new Program(ColoredMaterial.VertexShaderCode, ColoredMaterial.FragmentShaderCode));
			disposables.Add(texturedProgram = new Program(TexturedMaterial.VertexShaderCode, TexturedMaterial.FragmentShaderCode));
			disposables.Add(textProgram = new Program(TextMaterial.VertexShaderCode, TextMaterial.FragmentShaderCode));

			coloredMaterial = new ColoredMaterial(coloredProgram);
			mesh = new Mesh();
		}

		internal void BeginInvoke(Action action)
		{
			invokeActions.Enqueue(action);
		}

		internal void BeginScene(int width, int heigth, float density)
		{
			// Queued actions run before anything is drawn, so deferred texture removals take
			// effect first.
			Action action;
			while (invokeActions.TryDequeue(out action))
				GGUtils.SafeCall(action);

			drawCallsNumber = 0;
			drawCallsTotal = 0;

			this.density = density;

			// Example: width 800 and density 2 give an x scale of 2/800*2 = 0.005, so 400 logical
			// units span the 2 clip units of the screen. The translate and y flip then shift 0..2
			// to -1..1 and make larger y values move down the screen.
			matrix.SetScale(2f / width * density, 2f / heigth * density);
			matrix.PostTranslate(-1, -1);
			matrix.PostScale(1, -1);

			// Discards any batch left pending since the last Flush, so it is not drawn in the new
			// frame.
			cacheMaterial = null;
		}

		/// <summary>
		/// Must run at the end of each frame, or the last batch is never drawn.
		/// </summary>
		internal void EndScene()
		{
			Flush();

			GGDebug.Watch("drawCallsNumber", drawCallsNumber);
			GGDebug.Watch("drawCallsTotal", drawCallsTotal);
		}

		public override void Flush()
		{
			// After a flush cacheMaterial is null, so the next DrawMesh takes the else branch and
			// resets cacheMesh.
			if (cacheMaterial != null)
			{
				cacheMaterial.Draw(cacheMesh);
				++drawCallsNumber;
			}

			cacheMaterial = null;
		}

		/// <summary>
		/// The mesh must already be in clip space. Materials are compared by reference. Example:
		/// lines and rectangles alternating with images give one GL draw per switch, while three
		/// lines followed by a rectangle give a single draw.
		/// </summary>
		internal void DrawMesh(Material material, Mesh mesh)
		{
			++drawCallsTotal;

			if (cacheMaterial == material)
			{
				cacheMesh.Add(mesh);
			}
			else
			{
				if (cacheMaterial != null)
				{
					cacheMaterial.Draw(cacheMesh);
					++drawCallsNumber;
				}

				cacheMaterial = material;
				cacheMesh.Reset();
				cacheMesh.Add(mesh);
			}
		}

		/// <summary>
		/// The quad's vertex order is top-left, bottom-left, bottom-right, top-right, which matches
		/// the default triangle indices 0,1,2 and 2,3,0.
		/// </summary>
		public override void DrawImage(Image image, RectangleF destRect, RectangleF srcRect, GraphicsUnit srcUnit)
		{
			var x = destRect.X;
			var y = destRect.Y;
			var width = destRect.Width;
			var height = destRect.Height;

			mesh.Positions[0] = x; mesh.Positions[1] = y;
			mesh.Positions[2] = x; mesh.Positions[3] = y + height;
			mesh.Positions[4] = x + width; mesh.Positions[5] = y + height;
			mesh.Positions[6] = x + width; mesh.Positions[7] = y;

			// UVs are the source rectangle divided by the image size. Example: Left 32 on a
			// 128-wide image gives u = 0.25.
			mesh.UVs[0] = mesh.UVs[2] = srcRect.Left / image.Width;
			mesh.UVs[4] = mesh.UVs[6] = srcRect.Right / image.Width;
			mesh.UVs[1] = mesh.UVs[7] = srcRect.Top / image.Height;
			mesh.UVs[3] = mesh.UVs[5] = srcRect.Bottom / image.Height;

			matrix.MapPoints(mesh.Positions);

			DrawMesh(GetMaterial(image), mesh);
		}

		/// <summary>
		/// Creates the texture and material the first time an image is used, then returns the
		/// cached one.
		/// </summary>
		private TexturedMaterial GetMaterial(Image image)
		{
			if (!images.ContainsKey(image))
			{
				lock (images)
				{
					var texture = new Texture();
					disposables.Add(texture);

					var bitmap = image.AndroidBitmap;
					try
					{
						// Bitmaps in any other format are copied to ARGB_8888 so they match the
						// RGBA upload. If Copy returns null the original bitmap is kept, and if
						// the check throws, the exception is logged and the original is uploaded.
						if (bitmap.GetBitmapInfo().Format != Format.Rgba8888)
							bitmap = bitmap.Copy(Bitmap.Config.Argb8888, false) ?? bitmap;
					}
					catch (Exception ex) { GGDebug.LogException(ex); }
					// The pixels are locked only while TexImage2D copies them into the GL texture.
					var ptr = bitmap.LockPixels();
					texture.Set(bitmap.Width, bitmap.Height, ptr, PixelInternalFormat.Rgba);
					bitmap.UnlockPixels();

					images[image] = new TexturedMaterial(texturedProgram, texture);

					// When the image is disposed its cache entry is removed at once. Removing the
					// texture from the CompositeDisposable disposes it, and that step is deferred
					// through BeginInvoke so the GL delete runs on the rendering thread.
					image.disposables.Add(() =>
						{
							lock (images)
								images.Remove(image);

							BeginInvoke(() => { disposables.Remove(texture); });
						});
				}
			}

			return images[image];
		}

		#endregion

		#region Drawing
		/// <summary>
		/// A new atlas takes the density current at its creation. Atlases made earlier keep their
		/// original density.
		/// </summary>
		private TextMaterial GetMaterial(System.Drawing.Font font)
		{
			var size = (int)font.Size;
			if (!fonts.ContainsKey(size))
			{
				var newFont = new GGOpenglGraphics.Font(size, density);
				var material = new TextMaterial(textProgram, newFont);
				fonts[size] = material;
			}

			return fonts[size];
		}
		#endregion

		#region Implementation

		#region Shapes
		/// <summary>
		/// Draws an antialiased line as three quads. The solid core reaches d1 to each side of the
		/// line, and two fringes fade from the pen color to transparent between d1 and d2. Example:
		/// width 3 gives d1 = 1 and d2 = 2, and width 0.5 gives d1 = 0 and d2 = 0.75, so only
		/// fringes show.
		/// </summary>
		public override void DrawLine(Pen pen, float x1, float y1, float x2, float y2)
		{
			var p1 = new PointF(x1, y1);
			var p2 = new PointF(x2, y2);
			var v = new PointF(x2 - x1, y2 - y1);
			var length = GGUtils_Shared.Length(v);
			// Unit normal of the line. Example: v = (3,4) has length 5, so n = (-0.8, 0.6).
			var n = new PointF(-v.Y / length, v.X / length);
			var d1 = GGUtils.Max(pen.Width - 1, 0) / 2;
			var d2 = GGUtils.Max(pen.Width + 1, 0.5f) / 2;
			var nd1 = GGUtils_Shared.Multiply(n, d1);
			var nd2 = GGUtils_Shared.Multiply(n, d2);

			// Keeps the RGB values and sets alpha to 0, so the fringes fade out without a shift in
			// color.
			var transparent = Color.FromArgb(0, pen.Color);

			mesh.SetPositions(
				GGUtils_Shared.Minus(p1, nd1),
				GGUtils_Shared.Plus(p1, nd1),
				GGUtils_Shared.Plus(p2, nd1),
				GGUtils_Shared.Minus(p2, nd1),
				matrix);
			// Sets all four vertices, because the scratch mesh is never reset and keeps
			// VerticesCount 4.
			mesh.SetColors(pen.Color);
			DrawMesh(coloredMaterial, mesh);

			mesh.SetPositions(
				GGUtils_Shared.Plus(p1, nd1),
				GGUtils_Shared.Plus(p1, nd2),
				GGUtils_Shared.Plus(p2, nd2),
				GGUtils_Shared.Plus(p2, nd1),
				matrix);
			mesh.SetColors(pen.Color, transparent, transparent, pen.Color);
			DrawMesh(coloredMaterial, mesh);

			mesh.SetPositions(
				GGUtils_Shared.Minus(p1, nd1),
				GGUtils_Shared.Minus(p1, nd2),
				GGUtils_Shared.Minus(p2, nd2),
				GGUtils_Shared.Minus(p2, nd1),
				matrix);
			mesh.SetColors(pen.Color, transparent, transparent, pen.Color);
			DrawMesh(coloredMaterial, mesh);
		}

		public override void DrawPath(Pen pen, GraphicsPath path)
		{

		}
		#endregion

		#region Text
		/// <summary>
		/// x,y is the top-left of the text. BuildMesh returns the font's reusable mesh in logical
		/// units, so it is mapped here and then copied by DrawMesh.
		/// </summary>
		public override void DrawString(string s, System.Drawing.Font font, Brush brush, float x, float y)
		{
			var material = GetMaterial(font);
			var m = material.Font.BuildMesh(s, x, y, brush.GetColor(Color.White));
			matrix.MapPoints(m.Positions);
			DrawMesh(material, m);
		}
		#endregion

		#region Filling
		public override void FillPath(Brush brush, GraphicsPath path)
		{

		}

		/// <summary>
		/// The brush must be a SolidBrush, or the cast throws InvalidCastException. The vertex
		/// order is bottom-left, top-left, top-right, bottom-right, with the shared triangle
		/// indices.
		/// </summary>
		public override void FillRectangle(Brush brush, float x, float y, float width, float height)
		{
			mesh.Positions[0] = x; mesh.Positions[1] = y + height;
			mesh.Positions[2] = x; mesh.Positions[3] = y;
			mesh.Positions[4] = x + width; mesh.Positions[5] = y;
			mesh.Positions[6] = x + width; mesh.Positions[7] = y + height;

			matrix.MapPoints(mesh.Positions);

			var color = ((SolidBrush)brush).Color;
			// Converts bytes to 0..1 floats. Example: 255 becomes 1.0 and 128 becomes about 0.502.
			var r = color.R / 255f;
			var g = color.G / 255f;
			var b = color.B / 255f;
			var a = color.A / 255f;

			mesh.Colors[0] = r; mesh.Colors[1] = g; mesh.Colors[2] = b; mesh.Colors[3] = a;
			mesh.Colors[4] = r; mesh.Colors[5] = g; mesh.Colors[6] = b; mesh.Colors[7] = a;
			mesh.Colors[8] = r; mesh.Colors[9] = g; mesh.Colors[10] = b; mesh.Colors[11] = a;
			mesh.Colors[12] = r; mesh.Colors[13] = g; mesh.Colors[14] = b; mesh.Colors[15] = a;

			DrawMesh(coloredMaterial, mesh);
		}
		#endregion

		#endregion

		#region Opengl
		/// <summary>
		/// Owns one GL texture name. The constructor binds it and sets linear filtering with edge
		/// clamping; Dispose deletes it once and zeroes the handle.
		/// </summary>
		public sealed class Texture : IDisposable
		{
			private int handle;
			public int Handle { get { return handle; } }

			public void Dispose()
			{
				if (handle != 0) { GL.DeleteTexture(handle); handle = 0; }
			}

			public Texture()
			{
				var h = GL.GenTexture();
				handle = h != 0 ? h : throw new Exception("GL.GenTexture()");
				GL.BindTexture(TextureTarget.Texture2D, handle);
				GL.TexParameter(TextureTarget.Texture2D, TextureParameterName.TextureMagFilter, (int)All.Linear);
				GL.TexParameter(TextureTarget.Texture2D, TextureParameterName.TextureMinFilter, (int)All.Linear);
				GL.TexParameter(TextureTarget.Texture2D, TextureParameterName.TextureWrapS, (int)All.ClampToEdge);
				GL.TexParameter(TextureTarget.Texture2D, TextureParameterName.TextureWrapT, (int)All.ClampToEdge);
				// Unpack alignment is global GL state, not per texture. A value of 1 lets rows be
				// read without 4-byte padding, which matters for one-byte-per-pixel alpha uploads
				// of odd widths.
				GL.PixelStore(PixelStoreParameter.UnpackAlignment, 1);
			}

			/// <summary>
			/// Allocates and fills level 0. The cast works because ES 2.0 uses the same enum values
			/// for internal format and format with Alpha and Rgba. Passing IntPtr.Zero allocates
			/// storage without filling it, which is how the font atlas is created.
			/// </summary>
			public void Set(int width, int height, IntPtr ptr, PixelInternalFormat format)
			{
				var type = PixelType.UnsignedByte;
				var pixelFormat = (PixelFormat)format;
				GL.BindTexture(TextureTarget.Texture2D, handle);
				GL.TexImage2D(TextureTarget.Texture2D, 0, format, width, height, 0, pixelFormat, type, ptr);
			}

			public void Set(int width, int height, byte[] bytes, PixelInternalFormat format)
			{
				// Pins the array so the garbage collector cannot move it during the upload, and
				// the finally block always unpins it.
				var gcPixels = GCHandle.Alloc(bytes, GCHandleType.Pinned);
				try { Set(width, height, gcPixels.AddrOfPinnedObject(), format); }
				finally { gcPixels.Free(); }
			}

			public void SetSub(int x, int y, int width, int height, IntPtr ptr, PixelInternalFormat format)
			{
				var type = PixelType.UnsignedByte;
				var pixelFormat = (PixelFormat)format;
				GL.BindTexture(TextureTarget.Texture2D, handle);
				GL.TexSubImage2D(TextureTarget.Texture2D, 0, x, y, width, height, pixelFormat, type, ptr);
			}

			/// <summary>
			/// Same as SetSub with a pointer, with the byte array pinned for the duration of the
			/// call.
			/// </summary>
			public void SetSub(int x, int y, int width, int height, byte[] bytes, PixelInternalFormat format)
			{
				var gcPixels = GCHandle.Alloc(bytes, GCHandleType.Pinned);
				try { SetSub(x, y, width, height, gcPixels.AddrOfPinnedObject(), format); }
				finally { gcPixels.Free(); }
			}
		}

		/// <summary>
		/// Compiles one shader stage. If compilation does not report status 1 the shader is deleted
		/// and an exception carrying the status is thrown.
		/// </summary>
		sealed class Shader : IDisposable
		{
			private int handle;
			public int Handle { get { return handle; } }

			public void Dispose()
			{
				if (handle != 0) { GL.DeleteShader(handle); handle = 0; }
			}

			public Shader(string code, ShaderType type)
			{
				handle = GL.CreateShader(type);
				if (handle == 0)
					throw new Exception("Failed to create shader " + type);

				GL.ShaderSource(handle, code);
				GL.CompileShader(handle);

				var status = 0;
				GL.GetShader(handle, ShaderParameter.CompileStatus, out status);
				if (!(status == 1))
				{
					GL.DeleteShader(handle);
					throw new Exception("Failed GetShader() " + type + ", " + status);
				}
			}
		}

		/// <summary>
		/// Attribute location looked up by name. GL returns -1 when the name is not an active
		/// attribute in the linked program.
		/// </summary>
		public sealed class ProgramSlot
		{
			private int handle;
			public int Handle { get { return handle; } }

			public ProgramSlot(Program program, string name)
			{
				handle = GL.GetAttribLocation(program.Handle, name);
			}

			/// <summary>
			/// The pointer refers to client memory, so callers must keep the array pinned until the
			/// draw call finishes, as the fixed blocks in each Draw do.
			/// </summary>
			public void Set(IntPtr data, int size, int stride)
			{
				GL.VertexAttribPointer(handle, size, VertexAttribPointerType.Float, false, stride, data);
				GL.EnableVertexAttribArray(handle);
			}
		}

		Program coloredProgram;
		Program texturedProgram;
		Program textProgram;

		/// <summary>
		/// Binds a sampler uniform to texture unit index.
		/// </summary>
		public sealed class ProgramUniform
		{
			private int handle;
			private readonly int index;
			public int Handle { get { return handle; } }
			private readonly Program program;

			public ProgramUniform(Program program, string name, int index)
			{
				this.program = program;
				this.index = index;
				handle = GL.GetUniformLocation(program.Handle, name);
			}

			/// <summary>
			/// The program is activated first because Uniform1 applies to the program currently in
			/// use.
			/// </summary>
			public void Set(Texture texture)
			{
				program.Activate();
				GL.ActiveTexture((TextureUnit)((int)TextureUnit.Texture0 + index));
				GL.BindTexture(TextureTarget.Texture2D, texture.Handle);
				GL.Uniform1(handle, index);
			}
		}

		/// <summary>
		/// Links a vertex and a fragment shader into one program and owns the program handle.
		/// </summary>
		public sealed class Program : IDisposable
		{
			private int handle;
			public int Handle { get { return handle; } }

			public void Dispose()
			{
				if (handle != 0) { GL.DeleteProgram(handle); handle = 0; }
			}

			public Program(string vertexShader, string fragShader)
			{
				// If any step throws, the using block disposes the half-built program and both
				// shaders. On success this object is removed without being disposed, so only the
				// shaders are released, which GL permits once they are attached.
				using (var d = new GGCompositeDisposable())
				{
					// The handle is zeroed before this object is registered, so a failure before
					// CreateProgram makes Dispose do nothing.
					handle = 0;

					d.Add(this);
					var vsh = new Shader(vertexShader, ShaderType.VertexShader);
					d.Add(vsh);
					var fsh = new Shader(fragShader, ShaderType.FragmentShader);
					d.Add(fsh);

					var result = 0;
					handle = GL.CreateProgram();
					if (handle == 0)
						throw new Exception("Failed CreateProgram()");
					GL.AttachShader(handle, vsh.Handle);
					GL.AttachShader(handle, fsh.Handle);
					result = 0;
					GL.LinkProgram(handle);
					GL.GetProgram(handle, ProgramParameter.LinkStatus, out result);
					if (!(result == 1))
					{
						var info = GL.GetProgramInfoLog(handle);
						throw new Exception("GL.LinkProgram():" + info);
					}

					// Validation checks the program against the GL state current at this moment.
					GL.ValidateProgram(handle);
					GL.GetProgram(handle, ProgramParameter.ValidateStatus, out result);
					if (!(result == 1))
					{
						var info = GL.GetProgramInfoLog(handle);
						throw new Exception("GL.ValidateProgram():" + info);
					}

					d.RemoveWithoutDisposing(this);
				}
			}

			public void Activate()
			{
				GL.UseProgram(handle);
			}
		}

		/// <summary>
		/// Vertex data is held in parallel arrays: 2 floats per position, 4 per color, 2 per UV and
		/// 3 indices per triangle. The arrays may be longer than VerticesCount and TrisCount, which
		/// mark the valid part.
		/// </summary>
		public class Mesh
		{
			public float[] Positions;
			public const int PositionSize = 2;
			public const int PositionStride = 2 * sizeof(float);
			public float[] Colors;
			public const int ColorSize = 4;
			public const int ColorStride = 4 * sizeof(float);
			public float[] UVs;
			public const int UVSize = 2;
			public const int UVStride = 2 * sizeof(float);
			public int VerticesCount;
			public UInt16[] TrisIndices;
			public int TrisCount;

			/// <summary>
			/// The default is one quad of 4 vertices forming two triangles. Its UVs cover the whole
			/// texture.
			/// </summary>
			public Mesh()
			{
				Positions = new float[]
				{
					-1, -1,
					-1, 1,
					1, 1,
					1, -1,
				};
				Colors = new float[]
				{
					1, 0, 0, 1,
					1, 1, 0, 1,
					0, 1, 0, 1,
					0, 0, 1, 1,
				};
				UVs = new float[]
				{
					0, 0,
					0, 1,
					1, 1,
					1, 0,
				};
				VerticesCount = 4;

				TrisIndices = new UInt16[] { 0, 1, 2, 2, 3, 0 };
				TrisCount = 2;
			}

			/// <summary>
			/// Only the counts are cleared. Array contents and capacity are kept for reuse across
			/// frames.
			/// </summary>
			public void Reset()
			{
				VerticesCount = 0;
				TrisCount = 0;
			}

			/// <summary>
			/// Appends another mesh, growing arrays to the exact size needed and offsetting its
			/// indices by the current vertex count. Example: adding a quad to a 4-vertex mesh turns
			/// 0,1,2,2,3,0 into 4,5,6,6,7,4.
			/// </summary>
			public void Add(Mesh other)
			{
				var requiredPositionsLenth = (VerticesCount + other.VerticesCount) * 2;
				if (Positions.Length < requiredPositionsLenth)
					Array.Resize(ref Positions, requiredPositionsLenth);
				Array.Copy(other.Positions, 0, Positions, VerticesCount * 2, other.VerticesCount * 2);

				var requiredColorsLenth = (VerticesCount + other.VerticesCount) * 4;
				if (Colors.Length < requiredColorsLenth)
					Array.Resize(ref Colors, requiredColorsLenth);
				Array.Copy(other.Colors, 0, Colors, VerticesCount * 4, other.VerticesCount * 4);

				var requiredUVsLength = (VerticesCount + other.VerticesCount) * 2;
				if (UVs.Length < requiredUVsLength)
					Array.Resize(ref UVs, requiredUVsLength);
				Array.Copy(other.UVs, 0, UVs, VerticesCount * 2, other.VerticesCount * 2);

				var requiredTrisLength = (TrisCount + other.TrisCount) * 3;
				if (TrisIndices.Length < requiredTrisLength)
					Array.Resize(ref TrisIndices, requiredTrisLength);
				for (int i = TrisCount * 3, j = 0; i < requiredTrisLength; ++i, ++j)
					TrisIndices[i] = (UInt16)(other.TrisIndices[j] + VerticesCount);

				VerticesCount += other.VerticesCount;
				TrisCount += other.TrisCount;
			}

			/// <summary>
			/// Writes four corners and maps them to clip space in place.
			/// </summary>
			public void SetPositions(PointF p1, PointF p2, PointF p3, PointF p4, GGMatrix matrix)
			{
				Positions[0] = p1.X; Positions[1] = p1.Y;
				Positions[2] = p2.X; Positions[3] = p2.Y;
				Positions[4] = p3.X; Positions[5] = p3.Y;
				Positions[6] = p4.X; Positions[7] = p4.Y;
				matrix.MapPoints(Positions);
			}

			/// <summary>
			/// Colors only the first four vertices, one color each.
			/// </summary>
			public void SetColors(Color c1, Color c2, Color c3, Color c4)
			{
				SetColor(0, c1);
				SetColor(1, c2);
				SetColor(2, c3);
				SetColor(3, c4);
			}

			public void SetColors(Color c)
			{
				var r = c.R / 255f;
				var g = c.G / 255f;
				var b = c.B / 255f;
				var a = c.A / 255f;
				SetColors(r, g, b, a);
			}

			/// <summary>
			/// Colors every vertex up to VerticesCount with one color.
			/// </summary>
			public void SetColors(float r, float g, float b, float a)
			{
				for (int i = 0, count = VerticesCount; i < count; ++i)
					SetColor(i, r, g, b, a);
			}

			private void SetColor(int index, Color c)
			{
				var r = c.R / 255f;
				var g = c.G / 255f;
				var b = c.B / 255f;
				var a = c.A / 255f;
				SetColor(index, r, g, b, a);
			}

			private void SetColor(int index, float r, float g, float b, float a)
			{
				var i = index * 4;

				Colors[i] = r;
				Colors[i + 1] = g;
				Colors[i + 2] = b;
				Colors[i + 3] = a;
			}
		}

		/// <summary>
		/// On-demand glyph atlas: a 1024x1024 alpha texture whose glyphs are rendered with an
		/// Android Canvas and packed left to right in rows.
		/// </summary>
		public class Font : IDisposable
		{
			private readonly Mesh mesh;
			private readonly Mesh charMesh;
			private readonly int fontHeight;

			private Texture texture;
			public Texture Texture { get { return texture; } }

			public void Dispose()
			{
				texture.Dispose();
			}

			/// <summary>
			/// Next free position in the atlas, in pixels.
			/// </summary>
			int textureX;
			int textureY;
			const int textureWidth = 1024;
			const int textureHeight = 1024;
			float density = 1;
			readonly Dictionary<char, CharInfo> chars = new Dictionary<char, CharInfo>();

			public Font(int fontHeight, float density)
			{
				this.density = density;
				mesh = new Mesh();
				charMesh = new Mesh();
				this.fontHeight = fontHeight;
				texture = new Texture();
				texture.Set(textureWidth, textureHeight, IntPtr.Zero, PixelInternalFormat.Alpha);
			}

			/// <summary>
			/// Returns the cached glyph, or renders and uploads it on first use. Returns null when
			/// the atlas has no room.
			/// </summary>
			private CharInfo GetCharInfo(char ch)
			{
				if (!chars.ContainsKey(ch))
				{
					// Example: fontHeight 12 at density 2 renders at 24 px into a cell 25 px high.
					// A measured width of 13.4 gives a 14 px wide cell.
					var fHeight = fontHeight * density;
					var paint = new Paint();
					paint.Color = Android.Graphics.Color.White;
					paint.TextSize = fHeight;
					paint.AntiAlias = true;
					paint.FilterBitmap = true;
					var width = paint.MeasureText(ch.ToString());
					var widthCeiled = (int)(width) + 1;
					var heightCeiled = (int)(fHeight) + 1;
					var bitmap = Bitmap.CreateBitmap(widthCeiled, heightCeiled, Bitmap.Config.Alpha8);
					var canvas = new Canvas(bitmap);
					var descent = paint.Descent();
					// The baseline sits at height minus descent, so descenders stay inside the
					// cell.
					canvas.DrawText(ch.ToString(), 0, fHeight - descent, paint);
					// Moves to a new row when the glyph would reach the right edge. Each row
					// advances by the cell height, which is the same for every glyph of this font.
					if (textureX + widthCeiled >= textureWidth)
					{
						textureX = 0;
						textureY += heightCeiled;
					}

					// A full atlas yields null, and BuildMesh skips the character.
					if (textureY + fHeight >= textureHeight)
					{
						return null;
					}

					var charInfo = new CharInfo()
					{
						u1 = (float)textureX / textureWidth,
						v1 = (float)textureY / textureHeight,
						u2 = (textureX + width) / textureWidth,
						v2 = (textureY + fHeight) / textureHeight,
						width = width / density,
					};

					var ptr = bitmap.LockPixels();
					texture.SetSub(textureX, textureY, widthCeiled, heightCeiled, ptr, PixelInternalFormat.Alpha);
					bitmap.UnlockPixels();
					bitmap.Recycle();

					textureX += widthCeiled;
					chars[ch] = charInfo;

					// Rough fill fraction of the atlas, used only for the trace message.
					var percent = (float)(textureWidth * textureY + textureX * heightCeiled) / (textureWidth * textureHeight);
					GGDebug.Trace("Load level: " + (percent * 100) + "%");
				}

				return chars[ch];
			}

			/// <summary>
			/// Builds quads in logical units, with the top-left corner at x,y and each glyph
			/// fontHeight tall. The returned mesh is reused and overwritten by the next call. A
			/// skipped character does not advance the cursor.
			/// </summary>
			public Mesh BuildMesh(string str, float x, float y, Color color)
			{
				mesh.Reset();
				var cursorX = x;
				for (int i = 0; i < str.Length; ++i)
				{
					var ch = str[i];
					var charInfoTemp = GetCharInfo(ch);
					if (charInfoTemp == null)
						continue;

					charMesh.Positions[0] = cursorX; charMesh.Positions[1] = y;
					charMesh.Positions[2] = cursorX; charMesh.Positions[3] = y + fontHeight;
					charMesh.Positions[4] = cursorX + charInfoTemp.width; charMesh.Positions[5] = y + fontHeight;
					charMesh.Positions[6] = cursorX + charInfoTemp.width; charMesh.Positions[7] = y;

					charMesh.UVs[0] = charInfoTemp.u1; charMesh.UVs[1] = charInfoTemp.v1;
					charMesh.UVs[2] = charInfoTemp.u1; charMesh.UVs[3] = charInfoTemp.v2;
					charMesh.UVs[4] = charInfoTemp.u2; charMesh.UVs[5] = charInfoTemp.v2;
					charMesh.UVs[6] = charInfoTemp.u2; charMesh.UVs[7] = charInfoTemp.v1;

					mesh.Add(charMesh);
					cursorX += charInfoTemp.width;
				}

				mesh.SetColors(color);

				return mesh;
			}

			class CharInfo
			{
				internal float u1;
				internal float v1;
				internal float u2;
				internal float v2;
				internal float width;
			}
		}

		/// <summary>
		/// Draw expects a mesh whose positions are already in clip space.
		/// </summary>
		public abstract class Material
		{
			public abstract void Draw(Mesh mesh);
		}

		/// <summary>
		/// Draws per-vertex colors with no texture.
		/// </summary>
		class ColoredMaterial : Material
		{
			public const string VertexShaderCode = @"
                attribute vec4 VertexPosition;
                attribute vec4 VertexColor;
                varying vec4 FragColor;
                void main(void) { 
                    gl_Position = VertexPosition;
                    FragColor = VertexColor.rgba;
                }";
			public const string FragmentShaderCode = @"
                varying mediump vec4 FragColor;
                void main(void) {
                    gl_FragColor = FragColor.rgba;
                }";

			private readonly Program program;
			public ProgramSlot VertexPosition { get; private set; }
			public ProgramSlot VertexColor { get; private set; }

			public ColoredMaterial(Program program)
			{
				this.program = program;
				VertexPosition = new ProgramSlot(program, "VertexPosition");
				VertexColor = new ProgramSlot(program, "VertexColor");
			}

			public override unsafe void Draw(Mesh mesh)
			{
				program.Activate();
				fixed (float* positions = mesh.Positions, colors = mesh.Colors)
				{
					VertexPosition.Set((IntPtr)positions, Mesh.PositionSize, Mesh.PositionStride);
					VertexColor.Set((IntPtr)colors, Mesh.ColorSize, Mesh.ColorStride);

					// Standard non-premultiplied alpha blending: the result is src times alpha
					// plus dst times (1 - alpha).
					GL.Enable(EnableCap.Blend);
					GL.BlendFunc(BlendingFactorSrc.SrcAlpha, BlendingFactorDest.OneMinusSrcAlpha);
					GL.DrawElements(BeginMode.Triangles, mesh.TrisCount * 3, DrawElementsType.UnsignedShort, mesh.TrisIndices);
				}
			}
		}

		/// <summary>
		/// Fills quads with texture colors only, ignoring vertex colors.
		/// </summary>
		class TexturedMaterial : Material
		{
			public const string VertexShaderCode = @"
                attribute vec4 VertexPosition;
                attribute vec2 VertexUV;
                varying vec2 FragUV;
                void main(void) { 
                    gl_Position = VertexPosition;
                    FragUV = VertexUV;
                }";
			public const string FragmentShaderCode = @"
                varying mediump vec2 FragUV;
                uniform sampler2D Texture0;
                void main(void) {
                    gl_FragColor = texture2D(Texture0, FragUV);
                }";

			private readonly Program program;
			private Texture texture;
			public ProgramSlot VertexPosition { get; private set; }
			public ProgramSlot VertexUV { get; private set; }
			public ProgramUniform Texture0 { get; private set; }

			public TexturedMaterial(Program program, Texture texture)
			{
				this.program = program;
				this.texture = texture;
				VertexPosition = new ProgramSlot(program, "VertexPosition");
				VertexUV = new ProgramSlot(program, "VertexUV");
				Texture0 = new ProgramUniform(program, "Texture0", 0);
			}

			public override unsafe void Draw(Mesh mesh)
			{
				program.Activate();
				fixed (float* positions = mesh.Positions, uvs = mesh.UVs)
				{
					VertexPosition.Set((IntPtr)positions, Mesh.PositionSize, Mesh.PositionStride);
					VertexUV.Set((IntPtr)uvs, Mesh.UVSize, Mesh.UVStride);
					Texture0.Set(texture);

					GL.Enable(EnableCap.Blend);
					GL.BlendFunc(BlendingFactorSrc.SrcAlpha, BlendingFactorDest.OneMinusSrcAlpha);
					GL.DrawElements(BeginMode.Triangles, mesh.TrisCount * 3, DrawElementsType.UnsignedShort, mesh.TrisIndices);
				}
			}
		}

		/// <summary>
		/// Tints an alpha-only glyph atlas with the vertex color.
		/// </summary>
		class TextMaterial : Material
		{
			public const string VertexShaderCode = @"
                attribute vec4 VertexPosition;
                attribute vec4 VertexColor;
                attribute vec2 VertexUV;
                varying mediump vec4 FragColor;
                varying mediump vec2 FragUV;
                void main(void) { 
                    gl_Position = VertexPosition;
                    FragUV = VertexUV;
                    FragColor = VertexColor;
                }";
			/// <summary>
			/// RGB comes from the vertex color, and alpha is the atlas alpha times the vertex
			/// alpha. Example: 0.5 × 0.8 = 0.4.
			/// </summary>
			public const string FragmentShaderCode = @"
                varying mediump vec4 FragColor;
                varying mediump vec2 FragUV;
                uniform sampler2D Texture0;
                void main(void) {
                    gl_FragColor = vec4(FragColor.rgb, texture2D(Texture0, FragUV).a * FragColor.a);
                    //gl_FragColor = vec4(texture2D(Texture0, FragUV));// * FragColor.rgba;// + vec4(0.5,0.5,0.5,0.5);
                }";

			private Program program;
			private Font font;
			public Font Font { get { return font; } }
			public ProgramSlot VertexPosition { get; private set; }
			public ProgramSlot VertexColor { get; private set; }
			public ProgramSlot VertexUV { get; private set; }
			public ProgramUniform Texture0 { get; private set; }

			public TextMaterial(Program program, Font font)
			{
				this.program = program;
				this.font = font;
				VertexPosition = new ProgramSlot(program, "VertexPosition");
				VertexColor = new ProgramSlot(program, "VertexColor");
				VertexUV = new ProgramSlot(program, "VertexUV");
				Texture0 = new ProgramUniform(program, "Texture0", 0);
			}

			public override unsafe void Draw(Mesh mesh)
			{
				program.Activate();
				fixed (float* positions = mesh.Positions, colors = mesh.Colors, uvs = mesh.UVs)
				{
					VertexPosition.Set((IntPtr)positions, Mesh.PositionSize, Mesh.PositionStride);
					VertexColor.Set((IntPtr)colors, Mesh.ColorSize, Mesh.ColorStride);
					VertexUV.Set((IntPtr)uvs, Mesh.UVSize, Mesh.UVStride);
					Texture0.Set(font.Texture);

					GL.Enable(EnableCap.Blend);
					GL.BlendFunc(BlendingFactorSrc.SrcAlpha, BlendingFactorDest.OneMinusSrcAlpha);
					GL.DrawElements(BeginMode.Triangles, mesh.TrisCount * 3, DrawElementsType.UnsignedShort, mesh.TrisIndices);
				}
			}
		}
		#endregion
	}
}

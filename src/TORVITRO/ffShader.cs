/*
 * Draws decoded video frames on a full quad with OpenGL ES 2.0, turning YUV planes into RGB in a
 * fragment shader. The constructor links a program from one vertex shader and the fragment shader
 * that matches the frame type, three-plane YUVp or two-plane YUV420v, and creates three textures.
 * ActivateFrame uploads each plane into the texture and texture unit of the same index. RenderNow
 * uploads and draws in one call. SetFrame and RenderFrame split the upload from the draw, and
 * RenderFrame only rebinds the textures already filled. All methods issue GL calls on the current
 * context. Dispose deletes the program and the textures.
 */
using System;
using OpenTK;
using OpenTK.Graphics.ES20;

namespace TORVITRO
{
    public unsafe class ffShader : IDisposable
    {
        /// <summary>
        /// Each vertex holds x, y and z floats, so it is 12 bytes wide. The position attribute
        /// reads only the first two floats of each vertex and skips z through this stride: vertex 2
        /// starts at byte 24.
        /// </summary>
        const int VerticesStride = 3 * sizeof(float);

        const int VerticesCount = 4;

        /// <summary>
        /// Two floats per texture coordinate, 8 bytes: vertex 3's UV starts at byte 24.
        /// </summary>
        const int UVsStride = 2 * sizeof(float);

        /// <summary>
        /// Multiplies each corner by the caller's matrix and passes its texture coordinate through
        /// unchanged to the fragment stage.
        /// </summary>
        const string VertexShaderString = @"
                attribute vec4 Position;
                //attribute vec4 SourceColor;

                uniform mat4 OrthographicMatrix;
            
                //varying vec4 DestinationColor;
 
                attribute vec2 TexCoordIn;
                varying vec2 TexCoordOut;
 
                void main(void) { 
                    //DestinationColor = SourceColor;
                    gl_Position = OrthographicMatrix * Position;
                    TexCoordOut = TexCoordIn;
                }
            ";

        // Square composed of 2 triangles that are counter clockwise
        readonly float[] Vertices = new float[] {
            1, -1, 0,
            1,  1, 0,
            -1,  1, 0,
            -1, -1, 0
        };

        /// <summary>
        /// v runs opposite to y. The corners at y = 1 get v = 0, so the first row uploaded from a
        /// plane lands on the +y edge of the quad.
        /// </summary>
        readonly float[] UVs = new float[] {
            1, 1,
            1, 0,
            0, 0,
            0, 1,
        };

        /// <summary>
        /// Two triangles that share the diagonal from vertex 0 to vertex 2 and cover the square.
        /// </summary>
        readonly ushort[] Indices = new ushort[] {
            0, 1, 2,
            2, 3, 0
        };

        /// <summary>
        /// Reads one byte channel from each of three Luminance textures. It centres both chroma
        /// values on zero, so a mid-grey sample of 0.5, 0.5, 0.5 gives u = v = 0 and r = g = b =
        /// 0.5.
        /// </summary>
        const string FragmentShader_Yuv = @"
                varying lowp vec4 DestinationColor;
 
                varying lowp vec2 TexCoordOut;
                uniform sampler2D Texture0;
                uniform sampler2D Texture1;
                uniform sampler2D Texture2;
 
                void main(void) {
                    mediump float y = texture2D(Texture0, TexCoordOut).r;
                    mediump float u = texture2D(Texture1, TexCoordOut).r - 0.5;
                    mediump float v = texture2D(Texture2, TexCoordOut).r - 0.5;
                    
                    mediump float r = y               + 1.13983 * v;
                    mediump float g = y - 0.39465 * u - 0.58060 * v;
                    mediump float b = y + 2.03211 * u;

                    gl_FragColor = vec4(r, g, b, 1.0);
                }
            ";

        /// <summary>
        /// Luma is stretched from video range: y = 0.0625 maps to 0, and 1.163 scales the rest up.
        /// The chroma texture is uploaded as UnsignedShort4444, so each 16-bit texel arrives as
        /// four 4-bit channels. The shader joins r with g, and b with a, weighting the high nibble
        /// by 0.9375 and the low nibble by 0.0625, to rebuild two chroma values before applying the
        /// 1.402, 0.344, 0.714 and 1.772 coefficients.
        /// </summary>
        const string FragmentShader_Yuv420v = @"
                varying lowp vec4 DestinationColor;
 
                varying lowp vec2 TexCoordOut;
                uniform sampler2D Texture0;
                uniform sampler2D Texture1;
 
                void main(void) {
                    highp float y = texture2D(Texture0, TexCoordOut).r;
                    y = (y - 0.0625) * 1.163;
                    highp vec4 uv = texture2D(Texture1, TexCoordOut).rgba;
                    highp float u = (uv.r * 0.9375 + uv.g * 0.0625) - 0.5;
                    highp float v = (uv.b * 0.9375 + uv.a * 0.0625) - 0.5;

                    highp float r = y +             1.402 * u;
                    highp float g = y - 0.344 * v - 0.714 * u;
                    highp float b = y + 1.772 * v;

                    gl_FragColor = vec4(r, g, b, 1.0);
                }
            ";

        const string FragmentShader_Empty = @"
                varying lowp vec4 DestinationColor;
 
                varying lowp vec2 TexCoordOut;
                uniform sampler2D Texture0;
                uniform sampler2D Texture1;
 
                void main(void) {
                    gl_FragColor = vec4(1.0, 0.0, 0.0, 1.0);
                }
            ";

        int _programHandle;

        public uint _positionSlot;
        public uint _texCoordSlot;
        int _orthoMatrixSlot;

        /// <summary>
        /// These hold the locations of Texture0 to Texture2. The YUV420v shader declares no
        /// Texture2, so its slot holds -1, which GL ignores when the uniform is set.
        /// </summary>
        int[] _textureUniforms = new int[3];

        /// <summary>
        /// Three textures are always created, and the YUV420v path uses only the first two.
        /// </summary>
        int[] _glTextures = new int[3];

        /// <summary>
        /// Fixed at construction. It selects the fragment shader and the number of planes, and
        /// every frame passed in must match it.
        /// </summary>
        public readonly ffFrame.Types frameType;

        public ffShader(ffFrame.Types frameType)
        {
            this.frameType = frameType;

            // The program is built before the textures, so an unsupported frame type throws before
            // any texture is made.
            CompileShaders();

            for (int i = 0; i < _glTextures.Length; ++i)
                _glTextures[i] = CreateTexture();
        }

        public void Dispose()
        {
            GGDebug.Trace();

            GGUtils.Delete(ref _programHandle, 0, GL.DeleteProgram);

            for (int i = 0; i < _glTextures.Length; ++i)
                GGUtils.Delete(ref _glTextures[i], 0, GL.DeleteTexture);
        }

        /// <summary>
        /// Linear filtering without mipmaps and clamp-to-edge wrapping are what OpenGL ES 2.0 needs
        /// to sample video planes whose sizes are not powers of two.
        /// </summary>
        int CreateTexture()
        {
            var texId = GL.GenTexture();
            GL.BindTexture(TextureTarget.Texture2D, texId);

            GL.TexParameter(TextureTarget.Texture2D, TextureParameterName.TextureMagFilter, (int)TextureMagFilter.Linear);
            GL.TexParameter(TextureTarget.Texture2D, TextureParameterName.TextureMinFilter, (int)TextureMinFilter.Linear);
            GL.TexParameter(TextureTarget.Texture2D, TextureParameterName.TextureWrapS, (int)TextureWrapMode.ClampToEdge);
            GL.TexParameter(TextureTarget.Texture2D, TextureParameterName.TextureWrapT, (int)TextureWrapMode.ClampToEdge);

            return texId;
        }
 
        /// <summary>
        /// Fails loudly only when the shader object cannot be created. A compile error just returns
        /// false, and the caller logs it.
        /// </summary>
        bool CompileShader(ref int shaderHandle, ShaderType type, string shaderString)
        {
            shaderHandle = GL.CreateShader(type);
            if (shaderHandle == 0)
            {
                throw new Exception("Failed to create shader " + type);
            }
            GL.ShaderSource(shaderHandle, shaderString);
 
            GL.CompileShader(shaderHandle);
 
            int success;
            GL.GetShader(shaderHandle, ShaderParameter.CompileStatus, out success);
 
            // GL reports a successful compile as 1 (GL_TRUE).
            return (success == 1);
        }
 
        void CompileShaders()
        {
            int vertexShader = 0;
            int fragmentShader = 0;

            // A compile failure is only traced. Linking then fails below and throws with the
            // program info log.
            if (!CompileShader(ref vertexShader, ShaderType.VertexShader, VertexShaderString))
                GGDebug.Trace("Failed to compile the vertex shader");

            string shaderString = "";
            if (frameType == ffFrame.Types.YUV420v)
                shaderString = FragmentShader_Yuv420v;
            else if (frameType == ffFrame.Types.YUVp)
                shaderString = FragmentShader_Yuv;
            else
                throw new Exception("frameType(" + frameType + ") unknown");

            if (!CompileShader(ref fragmentShader, ShaderType.FragmentShader, shaderString))
                GGDebug.Trace("Failed to compile the fragment shader");
 
            // The program is linked and validated before anything else is done with it, and each
            // failure throws with GL's info log.
            _programHandle = GL.CreateProgram();
            GL.AttachShader(_programHandle, vertexShader);
            GL.AttachShader(_programHandle, fragmentShader);
 
            int linkSuccess = 0;
            GL.LinkProgram(_programHandle);
            GL.GetProgram(_programHandle, ProgramParameter.LinkStatus, out linkSuccess);
            if (linkSuccess == 0)
            {
                var linkError = GL.GetProgramInfoLog(_programHandle);
                throw new Exception("GL.LinkProgram:" + linkError);
            }
 
            GL.ValidateProgram(_programHandle);
            GL.GetProgram(_programHandle, ProgramParameter.ValidateStatus, out linkSuccess);
            if (linkSuccess == 0)
            {
                var linkError = GL.GetProgramInfoLog(_programHandle);
                throw new Exception("GL.ValidateProgram:" + linkError);
            }
 
            // The linked program keeps working after its shaders are flagged for deletion, so the
            // shader objects are not kept.
            GL.DeleteShader(vertexShader);
            GL.DeleteShader(fragmentShader);

            _positionSlot = (uint)GL.GetAttribLocation(_programHandle, "Position");
            _orthoMatrixSlot = GL.GetUniformLocation(_programHandle, "OrthographicMatrix");
            _texCoordSlot = (uint)GL.GetAttribLocation(_programHandle, "TexCoordIn");
            // Fills all three sampler slots, reading the names Texture0, Texture1 and Texture2.
            for (int i = 0; i < _textureUniforms.Length; ++i)
                _textureUniforms[i] = GL.GetUniformLocation(_programHandle, "Texture" + i);
        }
 
        public void SetMatrix(Matrix4 matrix)
        {
            // A uniform is set on the program currently in use, so callers must have called
            // UseProgram on this program first.
            GL.UniformMatrix4(_orthoMatrixSlot, false, ref matrix);
        }

        public void ActivateFrame(ffFrame frame)
        {
            if (frame.Type != frameType)
                throw new ArgumentException("frame.Type");

            // YUVp sends three byte planes. YUV420v sends a byte luma plane and a chroma plane
            // packed as 4444 texels, which the YUV420v shader unpacks.
            if (frameType == ffFrame.Types.YUVp)
            {
                ActivatePlane(frame, 0, PixelType.UnsignedByte);
                ActivatePlane(frame, 1, PixelType.UnsignedByte);
                ActivatePlane(frame, 2, PixelType.UnsignedByte);
            }
            else if (frame.Type == ffFrame.Types.YUV420v)
            {
                ActivatePlane(frame, 0, PixelType.UnsignedByte);
                ActivatePlane(frame, 1, PixelType.UnsignedShort4444);
            }
        }

        void ActivatePlane(ffFrame frame, int index, PixelType pixelType)
        {
            ffFrame.Plane plane = frame.GetPlane(index);

            // Packed 4444 chroma goes up as RGBA, and everything else as single-channel Luminance.
            PixelInternalFormat internalFormat = (pixelType == PixelType.UnsignedShort4444
                                                 ? PixelInternalFormat.Rgba
                                                 : PixelInternalFormat.Luminance);

            PixelFormat format = (pixelType == PixelType.UnsignedShort4444
                                 ? PixelFormat.Rgba
                                 : PixelFormat.Luminance);

            // The plane index also picks the texture unit, the texture and the sampler value, so
            // plane 1 is read through unit 1 by Texture1.
            GL.ActiveTexture(TextureUnit.Texture0 + index);
            GL.BindTexture(TextureTarget.Texture2D, _glTextures[index]);
            GL.Uniform1(_textureUniforms[index], index);

            // The texture storage is reallocated from the plane's pixels on every upload, so plane
            // sizes may change from frame to frame.
            GL.TexImage2D(TextureTarget.Texture2D, 0, internalFormat,
                plane.Width, plane.Height, 0, format, pixelType, plane.Bytes);
        }

        public void RenderNow(ffFrame frame, Matrix4 matrix)
        {
            // The program must be in use before ActivateFrame, because ActivatePlane sets its
            // sampler uniforms.
            GL.UseProgram(_programHandle);

            ActivateFrame(frame);

            GL.UniformMatrix4(_orthoMatrixSlot, false, ref matrix);
                
            // Pinning keeps the managed arrays in place, because GL reads these client-side
            // pointers during DrawElements.
            fixed (float* vertices = Vertices, uvs = UVs)
            {
                GL.VertexAttribPointer(_positionSlot, 2, VertexAttribPointerType.Float, false, VerticesStride, (IntPtr)vertices);
                GL.EnableVertexAttribArray(_positionSlot);
                    
                GL.VertexAttribPointer(_texCoordSlot, 2, VertexAttribPointerType.Float, false, UVsStride, (IntPtr)uvs);
                GL.EnableVertexAttribArray(_texCoordSlot);

                // Six indices draw the two triangles of the quad.
                GL.DrawElements(BeginMode.Triangles, Indices.Length, DrawElementsType.UnsignedShort, Indices);
            }
        }

        /// <summary>
        /// Uploads the frame without drawing. RenderFrame then draws it with any matrix, as often
        /// as needed.
        /// </summary>
        public void SetFrame(ffFrame frame)
        {
            GL.UseProgram(_programHandle);

           ActivateFrame(frame);
        }

        public void RenderFrame(Matrix4 matrix) {
            GL.UseProgram(_programHandle);

            // YUVp uses three planes, and YUV420v uses two.
            int planesCount = frameType == ffFrame.Types.YUVp ? 3 : 2;
            // Only rebinds the textures and units filled by the last SetFrame or RenderNow.
            // Nothing is uploaded here.
            for (int i = 0; i < planesCount; ++i)
            {
                GL.ActiveTexture(TextureUnit.Texture0 + i);
                GL.BindTexture(TextureTarget.Texture2D, _glTextures[i]);
                GL.Uniform1(_textureUniforms[i], i);
            }

            GL.UniformMatrix4(_orthoMatrixSlot, false, ref matrix);
                
            fixed (float* vertices = Vertices, uvs = UVs)
            {
                GL.VertexAttribPointer(_positionSlot, 2, VertexAttribPointerType.Float, false, VerticesStride, (IntPtr)vertices);
                GL.EnableVertexAttribArray(_positionSlot);
                    
                GL.VertexAttribPointer(_texCoordSlot, 2, VertexAttribPointerType.Float, false, UVsStride, (IntPtr)uvs);
                GL.EnableVertexAttribArray(_texCoordSlot);

                GL.DrawElements(BeginMode.Triangles, Indices.Length, DrawElementsType.UnsignedShort, Indices);
            }
        }

    }
}

// Stand-in for the content pipeline (content builder, model processor and effect compiler) that
// writes an InstancedModel .xnb. That pipeline can't run here: MonoGame's effect compiler needs Wine
// and Direct3D's shader compiler. This writes the .xnb itself, with the effect as GLSL in MonoGame's
// MGFX format, for the OpenGL (DesktopGL) platform only.
using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using Microsoft.Xna.Framework.Graphics;

namespace ContentPipelineStub
{
    public static class InstancedModelWriter
    {
        const string Content = "Microsoft.Xna.Framework.Content.";

        // Reader indices below are 1-based positions in this list.
        static readonly string[] TypeReaders =
        {
            Content + "ReflectiveReader`1[[AvatarLegendData.Graphics.InstancedModel, AvatarLegendData]]",
            Content + "ListReader`1[[AvatarLegendData.Graphics.InstancedModelPart, AvatarLegendData]]",
            Content + "ReflectiveReader`1[[AvatarLegendData.Graphics.InstancedModelPart, AvatarLegendData]]",
            Content + "VertexBufferReader",
            Content + "VertexDeclarationReader",
            Content + "IndexBufferReader",
            Content + "EffectReader",
            Content + "Int32Reader",
        };

        // Every numeric parameter gets vec4 rows of the one uniform array "u", in this order.
        static readonly (string Name, EffectParameterClass Class, int Rows, int Columns)[] Parameters =
        {
            ("View", EffectParameterClass.Matrix, 4, 4),
            ("Projection", EffectParameterClass.Matrix, 4, 4),
            ("LightDirection", EffectParameterClass.Vector, 1, 3),
            ("DiffuseLight", EffectParameterClass.Vector, 1, 3),
            ("AmbientLight", EffectParameterClass.Vector, 1, 3),
            ("Time", EffectParameterClass.Scalar, 1, 1),
            ("AlphaTestThreshold", EffectParameterClass.Scalar, 1, 1),
            ("AlphaTestDirection", EffectParameterClass.Scalar, 1, 1),
        };
        const int UniformRows = 14;

        const string VertexShader = """
            uniform vec4 u[14];
            uniform vec4 posFixup;
            attribute vec3 position;
            attribute vec3 normal;
            attribute vec2 texCoord;
            attribute vec4 row0;
            attribute vec4 row1;
            attribute vec4 row2;
            attribute vec4 row3;
            varying vec2 uv;
            varying vec3 light;
            varying float depth;
            void main()
            {
                vec3 p = position;
            #ifdef LEAVES
                // Sway along x with Time, more the higher the vertex.
                p.x += sin(u[11].x) * 0.2 * p.y;
            #endif
                vec4 world = p.x * row0 + p.y * row1 + p.z * row2 + row3;
                vec3 n = normalize(normal.x * row0.xyz + normal.y * row1.xyz + normal.z * row2.xyz);
                vec4 view = vec4(dot(world, u[0]), dot(world, u[1]), dot(world, u[2]), dot(world, u[3]));
                gl_Position = vec4(dot(view, u[4]), dot(view, u[5]), dot(view, u[6]), dot(view, u[7]));
                uv = texCoord;
                light = u[10].xyz + u[9].xyz * max(dot(n, -u[8].xyz), 0.0);
                depth = gl_Position.z / gl_Position.w;
                gl_Position.y = gl_Position.y * posFixup.y;
                gl_Position.xy += posFixup.zw * gl_Position.ww;
                gl_Position.z = gl_Position.z * 2.0 - gl_Position.w;
            }
            """;

        const string PixelShader = """
            uniform vec4 u[14];
            uniform sampler2D Texture;
            varying vec2 uv;
            varying vec3 light;
            varying float depth;
            void main()
            {
            #ifdef DEPTH
                gl_FragColor = vec4(depth, depth, depth, 1.0);
            #else
                vec4 color = texture2D(Texture, uv);
                if ((color.a - u[12].x) * u[13].x < 0.0)
                    discard;
                gl_FragColor = vec4(color.rgb * light, color.a);
            #endif
            }
            """;

        /// <summary>
        /// Writes an InstancedModel with one part for each vertex and index list, all sharing one effect.
        /// </summary>
        public static void Write(string path, params (VertexPositionNormalTexture[] Vertices, short[] Indices)[] parts)
        {
            MemoryStream stream = new MemoryStream();
            BinaryWriter writer = new BinaryWriter(stream);
            writer.Write7BitEncodedInt(TypeReaders.Length);
            foreach (string reader in TypeReaders)
            {
                writer.Write(reader);
                writer.Write(0);
            }
            writer.Write7BitEncodedInt(1);

            VertexDeclaration declaration = VertexPositionNormalTexture.VertexDeclaration;
            VertexElement[] elements = declaration.GetVertexElements();
            writer.Write7BitEncodedInt(1);
            writer.Write7BitEncodedInt(2);
            writer.Write(parts.Length);
            foreach ((VertexPositionNormalTexture[] vertices, short[] indices) in parts)
            {
                // The part's [ContentSerializer] fields, in declaration order.
                writer.Write7BitEncodedInt(3);
                writer.Write(indices.Length);
                writer.Write(vertices.Length);
                writer.Write(declaration.VertexStride);

                writer.Write7BitEncodedInt(4);
                writer.Write(declaration.VertexStride);
                writer.Write(elements.Length);
                foreach (VertexElement element in elements)
                {
                    writer.Write(element.Offset);
                    writer.Write((int)element.VertexElementFormat);
                    writer.Write((int)element.VertexElementUsage);
                    writer.Write(element.UsageIndex);
                }
                writer.Write((uint)vertices.Length);
                writer.Write(MemoryMarshal.AsBytes<VertexPositionNormalTexture>(vertices));

                writer.Write7BitEncodedInt(6);
                writer.Write(true);
                writer.Write(indices.Length * 2);
                writer.Write(MemoryMarshal.AsBytes<short>(indices));

                // The effect is the first shared resource.
                writer.Write7BitEncodedInt(1);
            }

            byte[] effect = WriteEffect();
            writer.Write7BitEncodedInt(7);
            writer.Write(effect.Length);
            writer.Write(effect);

            using (BinaryWriter file = new BinaryWriter(File.Create(path)))
            {
                // Platform 'd' (DesktopGL), format version 5, HiDef, then the whole file's size.
                file.Write(Encoding.ASCII.GetBytes("XNBd"));
                file.Write((byte)5);
                // The flags byte holds only the HiDef bit, so the data is never compressed.
                // MonoGame's content builder sets a compression bit and packs the data when asked
                // to compress.
                file.Write((byte)1);
                file.Write(10 + (int)stream.Length);
                file.Write(stream.ToArray());
            }
        }

        static byte[] WriteEffect()
        {
            MemoryStream stream = new MemoryStream();
            BinaryWriter writer = new BinaryWriter(stream);
            writer.Write(Encoding.ASCII.GetBytes("MGFX"));
            writer.Write((byte)10);
            writer.Write((byte)0);
            writer.Write(0x1F5A1D);

            writer.Write(1);
            writer.Write("u");
            writer.Write((short)(UniformRows * 16));
            writer.Write(Parameters.Length);
            int row = 0;
            for (int i = 0; i < Parameters.Length; i++)
            {
                writer.Write(i);
                writer.Write((ushort)(row * 16));
                row += Parameters[i].Rows;
            }

            // Shaders 0 and 1 are the plain and swaying vertex shaders, 2 and 3 the colour and depth pixel shaders.
            writer.Write(4);
            WriteVertexShader(writer, VertexShader);
            WriteVertexShader(writer, "#define LEAVES\n" + VertexShader);
            WritePixelShader(writer, PixelShader);
            WritePixelShader(writer, "#define DEPTH\n" + PixelShader);

            writer.Write(Parameters.Length + 1);
            foreach ((string name, EffectParameterClass parameterClass, int rows, int columns) in Parameters)
            {
                WriteParameter(writer, parameterClass, EffectParameterType.Single, name, rows, columns);
                for (int i = 0; i < rows * columns; i++)
                    writer.Write(0f);
            }
            WriteParameter(writer, EffectParameterClass.Object, EffectParameterType.Texture2D, "Texture", 0, 0);

            writer.Write(3);
            WriteTechnique(writer, "Hardware", 0, 2);
            WriteTechnique(writer, "HardwareLeaves", 1, 2);
            WriteTechnique(writer, "HardwareDepth", 0, 3);

            writer.Write(Encoding.ASCII.GetBytes("MGFX"));
            return stream.ToArray();
        }

        static void WriteVertexShader(BinaryWriter writer, string code)
        {
            WriteShaderCode(writer, true, code);
            writer.Write((byte)0);
            writer.Write((byte)1);
            writer.Write((byte)0);

            // Each attribute with the vertex element it is bound to.
            (string Name, VertexElementUsage Usage, int Index)[] attributes =
            {
                ("position", VertexElementUsage.Position, 0),
                ("normal", VertexElementUsage.Normal, 0),
                ("texCoord", VertexElementUsage.TextureCoordinate, 0),
                ("row0", VertexElementUsage.BlendWeight, 0),
                ("row1", VertexElementUsage.BlendWeight, 1),
                ("row2", VertexElementUsage.BlendWeight, 2),
                ("row3", VertexElementUsage.BlendWeight, 3),
            };
            writer.Write((byte)attributes.Length);
            foreach ((string name, VertexElementUsage usage, int index) in attributes)
            {
                writer.Write(name);
                writer.Write((byte)usage);
                writer.Write((byte)index);
                writer.Write((short)0);
            }
        }

        static void WritePixelShader(BinaryWriter writer, string code)
        {
            WriteShaderCode(writer, false, code);
            // One 2D sampler in texture and sampler slot 0, no state of its own, fed by the Texture parameter.
            writer.Write((byte)1);
            writer.Write((byte)0);
            writer.Write((byte)0);
            writer.Write((byte)0);
            writer.Write(false);
            writer.Write("Texture");
            writer.Write((byte)Parameters.Length);
            writer.Write((byte)1);
            writer.Write((byte)0);
            writer.Write((byte)0);
        }

        static void WriteShaderCode(BinaryWriter writer, bool isVertexShader, string code)
        {
            writer.Write(isVertexShader);
            byte[] bytes = Encoding.ASCII.GetBytes(code);
            writer.Write(bytes.Length);
            writer.Write(bytes);
        }

        static void WriteParameter(BinaryWriter writer, EffectParameterClass parameterClass, EffectParameterType type, string name, int rows, int columns)
        {
            writer.Write((byte)parameterClass);
            writer.Write((byte)type);
            writer.Write(name);
            writer.Write("");
            writer.Write(0);
            writer.Write((byte)rows);
            writer.Write((byte)columns);
            writer.Write(0);
            writer.Write(0);
        }

        static void WriteTechnique(BinaryWriter writer, string name, int vertexShader, int pixelShader)
        {
            writer.Write(name);
            writer.Write(0);
            writer.Write(1);
            writer.Write("Pass0");
            writer.Write(0);
            writer.Write(vertexShader);
            writer.Write(pixelShader);
            writer.Write(false);
            writer.Write(false);
            writer.Write(false);
        }
    }
}

// Stand-in helper for Microsoft.Expression.Effects: turns hand-assembled ps_2_0 token lists into PixelShaders.
using System;
using System.IO;
using System.Windows.Media.Effects;

namespace Microsoft.Expression.Media.Effects
{
    /// <summary>
    /// Builds a PixelShader from Direct3D 9 shader tokens (little-endian 32-bit words).
    /// </summary>
    internal static class ShaderBytecode
    {
        internal static PixelShader Create(uint[] tokens)
        {
            var bytes = new byte[tokens.Length * 4];
            for (int i = 0; i < tokens.Length; i++)
            {
                byte[] word = BitConverter.GetBytes(tokens[i]);
                if (!BitConverter.IsLittleEndian)
                {
                    Array.Reverse(word);
                }
                Buffer.BlockCopy(word, 0, bytes, i * 4, 4);
            }
            var shader = new PixelShader();
            using (var stream = new MemoryStream(bytes))
            {
                shader.SetStreamSource(stream);
            }
            if (shader.CanFreeze)
            {
                shader.Freeze();
            }
            return shader;
        }
    }
}

// Stand-in for Microsoft.Expression.Media.Effects.SharpenEffect: unsharp mask over the four neighbouring texels, weighted by Amount.
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Effects;

namespace Microsoft.Expression.Media.Effects
{
    /// <summary>
    /// Sharpens the input: colour + Amount * (colour - mean of the left, right, upper and lower
    /// neighbours), alpha kept. Amount 0 (the default) leaves the input unchanged.
    /// </summary>
    public sealed class SharpenEffect : ShaderEffect
    {
        // ps_2_0, registers: s0 = Input, c0.x = Amount, c1 = (ddx(uv), ddy(uv)) supplied by WPF
        // (one texel across and down), c2.x = -0.25.
        private static readonly uint[] Tokens =
        {
            0xFFFF0200,                                                 // ps_2_0
            0x05000051, 0xA00F0002, 0xBE800000, 0, 0, 0,                // def c2, -0.25, 0, 0, 0
            0x0200001F, 0x80000000, 0xB0030000,                         // dcl t0.xy
            0x0200001F, 0x90000000, 0xA00F0800,                         // dcl_2d s0
            0x03000042, 0x800F0000, 0xB0E40000, 0xA0E40800,             // texld r0, t0, s0
            0x03000002, 0x80030001, 0xB0E40000, 0xA0E40001,             // add r1.xy, t0, c1
            0x03000003, 0x80030002, 0xB0E40000, 0xA0E40001,             // sub r2.xy, t0, c1
            0x03000002, 0x80030003, 0xB0E40000, 0xA0EE0001,             // add r3.xy, t0, c1.zwzw
            0x03000003, 0x80030004, 0xB0E40000, 0xA0EE0001,             // sub r4.xy, t0, c1.zwzw
            0x03000042, 0x800F0005, 0x80E40001, 0xA0E40800,             // texld r5, r1, s0
            0x03000042, 0x800F0006, 0x80E40002, 0xA0E40800,             // texld r6, r2, s0
            0x03000042, 0x800F0007, 0x80E40003, 0xA0E40800,             // texld r7, r3, s0
            0x03000042, 0x800F0008, 0x80E40004, 0xA0E40800,             // texld r8, r4, s0
            0x03000002, 0x800F0005, 0x80E40005, 0x80E40006,             // add r5, r5, r6
            0x03000002, 0x800F0005, 0x80E40005, 0x80E40007,             // add r5, r5, r7
            0x03000002, 0x800F0005, 0x80E40005, 0x80E40008,             // add r5, r5, r8
            0x04000004, 0x800F0005, 0x80E40005, 0xA0000002, 0x80E40000, // mad r5, r5, c2.x, r0
            0x04000004, 0x80070000, 0x80E40005, 0xA0000000, 0x80E40000, // mad r0.xyz, r5, c0.x, r0
            0x02000001, 0x800F0800, 0x80E40000,                         // mov oC0, r0
            0x0000FFFF,                                                 // end
        };

        private static readonly PixelShader Shader = ShaderBytecode.Create(Tokens);

        public static readonly DependencyProperty InputProperty =
            RegisterPixelShaderSamplerProperty("Input", typeof(SharpenEffect), 0);

        public static readonly DependencyProperty AmountProperty =
            DependencyProperty.Register("Amount", typeof(double), typeof(SharpenEffect),
                new UIPropertyMetadata(0.0, PixelShaderConstantCallback(0)));

        public SharpenEffect()
        {
            this.PixelShader = Shader;
            this.DdxUvDdyUvRegisterIndex = 1;
            this.UpdateShaderValue(InputProperty);
            this.UpdateShaderValue(AmountProperty);
        }

        public Brush Input
        {
            get { return (Brush)this.GetValue(InputProperty); }
            set { this.SetValue(InputProperty, value); }
        }

        /// <summary>
        /// How strongly the difference from the neighbours is added back; 0 leaves the image as it is.
        /// </summary>
        public double Amount
        {
            get { return (double)this.GetValue(AmountProperty); }
            set { this.SetValue(AmountProperty, value); }
        }
    }
}

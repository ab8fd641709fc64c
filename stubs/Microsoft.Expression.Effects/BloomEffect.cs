// Stand-in for Microsoft.Expression.Media.Effects.BloomEffect: scales the input's colour by BaseIntensity + BloomIntensity.
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Effects;

namespace Microsoft.Expression.Media.Effects
{
    /// <summary>
    /// Brightens the input: each pixel's colour (alpha kept) is multiplied by
    /// BaseIntensity + BloomIntensity. With the defaults (1 and 0) the input is unchanged.
    /// </summary>
    public sealed class BloomEffect : ShaderEffect
    {
        // ps_2_0, registers: s0 = Input, c0.x = BloomIntensity, c1.x = BaseIntensity.
        private static readonly uint[] Tokens =
        {
            0xFFFF0200,                                     // ps_2_0
            0x0200001F, 0x80000000, 0xB0030000,             // dcl t0.xy
            0x0200001F, 0x90000000, 0xA00F0800,             // dcl_2d s0
            0x03000042, 0x800F0000, 0xB0E40000, 0xA0E40800, // texld r0, t0, s0
            0x03000002, 0x80010001, 0xA0000000, 0xA0000001, // add r1.x, c0.x, c1.x
            0x03000005, 0x80070000, 0x80E40000, 0x80000001, // mul r0.xyz, r0, r1.x
            0x02000001, 0x800F0800, 0x80E40000,             // mov oC0, r0
            0x0000FFFF,                                     // end
        };

        private static readonly PixelShader Shader = ShaderBytecode.Create(Tokens);

        public static readonly DependencyProperty InputProperty =
            RegisterPixelShaderSamplerProperty("Input", typeof(BloomEffect), 0);

        public static readonly DependencyProperty BloomIntensityProperty =
            DependencyProperty.Register("BloomIntensity", typeof(double), typeof(BloomEffect),
                new UIPropertyMetadata(0.0, PixelShaderConstantCallback(0)));

        public static readonly DependencyProperty BaseIntensityProperty =
            DependencyProperty.Register("BaseIntensity", typeof(double), typeof(BloomEffect),
                new UIPropertyMetadata(1.0, PixelShaderConstantCallback(1)));

        public BloomEffect()
        {
            this.PixelShader = Shader;
            this.UpdateShaderValue(InputProperty);
            this.UpdateShaderValue(BloomIntensityProperty);
            this.UpdateShaderValue(BaseIntensityProperty);
        }

        public Brush Input
        {
            get { return (Brush)this.GetValue(InputProperty); }
            set { this.SetValue(InputProperty, value); }
        }

        /// <summary>
        /// Added to BaseIntensity to give the factor the colour is multiplied by.
        /// </summary>
        public double BloomIntensity
        {
            get { return (double)this.GetValue(BloomIntensityProperty); }
            set { this.SetValue(BloomIntensityProperty, value); }
        }

        /// <summary>
        /// The factor for the unchanged image; 1 keeps it as it is.
        /// </summary>
        public double BaseIntensity
        {
            get { return (double)this.GetValue(BaseIntensityProperty); }
            set { this.SetValue(BaseIntensityProperty, value); }
        }
    }
}

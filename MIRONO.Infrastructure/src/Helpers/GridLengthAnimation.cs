/*
 * WPF animation that animates a GridLength between From and To, such as a grid row or column size.
 * WPF calls GetCurrentValue as the clock advances. It interpolates linearly on the clock's
 * progress and always returns star-sized lengths. CreateInstanceCore supplies new instances when
 * the Freezable is cloned.
 */
using System;
using System.Windows;
using System.Windows.Media.Animation;

namespace MIRONO.Infrastructure.Helpers
{
    public class GridLengthAnimation : AnimationTimeline
    {
        /// <summary>
        /// Registering From and To as dependency properties lets them be set from XAML, bound and
        /// read through GetValue like any other dependency property.
        /// </summary>
        static GridLengthAnimation()
        {
            FromProperty = DependencyProperty.Register("From", typeof(GridLength), typeof(GridLengthAnimation));
            ToProperty = DependencyProperty.Register("To", typeof(GridLength), typeof(GridLengthAnimation));
        }

        #region Fields

        public static readonly DependencyProperty FromProperty;

        public static readonly DependencyProperty ToProperty;

        #endregion Fields

        #region Properties

        public GridLength From
        {
            get
            {
                return (GridLength)GetValue(FromProperty);
            }
            set
            {
                SetValue(FromProperty, value);
            }
        }

        public GridLength To
        {
            get
            {
                return (GridLength)GetValue(ToProperty);
            }
            set
            {
                SetValue(ToProperty, value);
            }
        }

        public override Type TargetPropertyType
        {
            get
            {
                return typeof(GridLength);
            }
        }

        #endregion Properties

        #region Methods

        protected override Freezable CreateInstanceCore()
        {
            return new GridLengthAnimation();
        }

        public override object GetCurrentValue(object defaultOriginValue, object defaultDestinationValue, AnimationClock animationClock)
        {
            // Only the numeric Value of each length is used. The unit types of From and To are not
            // checked.
            double fromVal = ((GridLength)GetValue(GridLengthAnimation.FromProperty)).Value;
            double toVal = ((GridLength)GetValue(GridLengthAnimation.ToProperty)).Value;

            // Both branches give the same linear interpolation. From 3, To 1 at progress 0.25
            // gives (0.75 * 2) + 1 = 2.5 star. From 1, To 3 gives (0.25 * 2) + 1 = 1.5 star.
            if (fromVal > toVal)
                return new GridLength((1 - animationClock.CurrentProgress.Value) * (fromVal - toVal) + toVal, GridUnitType.Star);
            else
                return new GridLength((animationClock.CurrentProgress.Value) * (toVal - fromVal) + fromVal, GridUnitType.Star);
        }

        #endregion Methods
    }
}

/*
 * Formats an optional minimum and maximum into short bracketed range text for a binding;
 * converting back is not supported.
 */
using Newtonsoft.Json;
using System;
using System.Globalization;
using System.Net.NetworkInformation;
using System.Runtime.CompilerServices;
using System.Runtime.ConstrainedExecution;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Data;
using System.Windows.Interop;

namespace Annotation {
    public class MinMaxConverter : IMultiValueConverter {
        /// <summary>
        /// Expects exactly two values, each an int or null; any other count gives "-". Examples:
        /// (null, 5) gives [≤5], (2, null) gives [≥2], (3, 3) gives [3], (1, 4) gives [1:4], and
        /// both null give [*].
        /// </summary>
        public object Convert(object[] values, Type targetType, object parameter, CultureInfo culture) {
            if (values.Length != 2) {
                return "-";
            }
            int? min = (int?)values[0];
            int? max = (int?)values[1];

            if (!min.HasValue) {
                if (max.HasValue) {
                    return $"[≤{max.Value}]";
                }
                return "[*]";
            } else {
                if (!max.HasValue) {
                    return $"[≥{min.Value}]";
                } else {
                    if (min.Value == max.Value) {
                        return $"[{min}]";
                    }
                    return $"[{min}:{max}]";
                }
            }
        }

        public object[] ConvertBack(object value, Type[] targetTypes, object parameter, CultureInfo culture) 
        {
            throw new NotSupportedException();
        }
    }

}

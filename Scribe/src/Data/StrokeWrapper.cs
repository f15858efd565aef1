/*
 * Wraps an ink stroke, and the three-argument constructor replaces the stroke's extended
 * properties with a page number and a layer identifier, each stored under a lookup key from global
 * info.
 */
using Microsoft.Ink;
namespace Scribe.Data
{
    public class StrokeWrapper
    {
        Stroke _Stroke;
        public StrokeWrapper(Stroke str)
        {
            _Stroke = str;
        }
        public StrokeWrapper(Stroke str, int pgNumb, string layerGuid)
        {
            _Stroke = str;
            // Clearing first leaves the stroke carrying only these two entries.
            _Stroke.ExtendedProperties.Clear();
            _Stroke.ExtendedProperties.Add(Scribe.Info.GlobalInfo.StrokePageLookup, pgNumb);
            _Stroke.ExtendedProperties.Add(Scribe.Info.GlobalInfo.StrokeLayerLookup, layerGuid);
        }
        public Microsoft.Ink.Stroke Stroke
        {
            get
            {
                return _Stroke;
            }
            set
            {
                _Stroke = value;
            }
        }
    }
}

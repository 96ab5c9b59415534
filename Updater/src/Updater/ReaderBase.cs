/*
 * Async contract to read or set opacity, each returning a SliderReading.
 */
using System.Threading.Tasks;

namespace Updater {
  internal interface ReaderBase {
    Task<SliderReading> ReadOpacityAsync();
    Task<SliderReading> SetOpacityAsync(double opacity);
  }
}

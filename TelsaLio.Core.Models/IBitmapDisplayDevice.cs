/*
 * Device feature for showing stored images by ID, setting a default image, and rotating through a
 * list of images under a cancellation token.
 */
using System.Threading;
using System.Threading.Tasks;

namespace TelsaLio.Core.Models
{
    public interface IBitmapDisplayDevice
    {
        Task<IResult> ShowImage(int ImageID, int Time, int Option);
        Task<IResult> SetDefaultImage(int ImageID);
        Task<IResult> RotateImage(int[] ImageIDList, int Time, CancellationToken cancelToken);
    }
}

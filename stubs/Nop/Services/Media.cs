// Stand-in for nopCommerce's picture service (nopCommerce is not available here).
using System.Globalization;
using Nop.Core.Domain.Catalog;
using Nop.Core.Domain.Media;
using Nop.Data;
using Nop.Services.Stores;

namespace Nop.Services.Media;

public interface IPictureService
{
    Task<IList<Picture>> GetPicturesByProductIdAsync(int productId, int recordsToReturn = 0);
    Task<string> GetPictureUrlAsync(int pictureId, int targetSize = 0, bool showDefaultPicture = true, string storeLocation = null);
}

public class PictureService(IRepository<Picture> pictureRepository, IRepository<ProductPicture> productPictureRepository,
    IStoreService storeService) : IPictureService
{
    /// <summary>The product's pictures by display order; all of them when recordsToReturn is 0.</summary>
    public virtual async Task<IList<Picture>> GetPicturesByProductIdAsync(int productId, int recordsToReturn = 0)
    {
        var query = from pp in productPictureRepository.Table
                    join p in pictureRepository.Table on pp.PictureId equals p.Id
                    where pp.ProductId == productId
                    orderby pp.DisplayOrder, pp.Id
                    select p;

        return await (recordsToReturn > 0 ? query.Take(recordsToReturn) : query).ToListAsync();
    }

    /// <summary>
    /// Absolute URL "{store}images/{id:0000000}[_{seo name}][_{size}].{extension}" under the given store location, else the
    /// first store's URL; a missing picture gives the default image, or an empty string when no default is wanted.
    /// </summary>
    public virtual async Task<string> GetPictureUrlAsync(int pictureId, int targetSize = 0, bool showDefaultPicture = true, string storeLocation = null)
    {
        storeLocation ??= ((await storeService.GetAllStoresAsync()).FirstOrDefault()?.Url ?? "/").TrimEnd('/') + "/";

        var picture = await pictureRepository.GetByIdAsync(pictureId);
        if (picture == null)
            return showDefaultPicture ? storeLocation + "images/default-image.png" : string.Empty;

        var extension = picture.MimeType?.Split('/').LastOrDefault()?.ToLowerInvariant() switch
        {
            null or "" => "jpg",
            "jpeg" or "pjpeg" => "jpg",
            "svg+xml" => "svg",
            var other => other
        };
        var name = picture.Id.ToString("0000000", CultureInfo.InvariantCulture)
            + (string.IsNullOrWhiteSpace(picture.SeoFilename) ? string.Empty : "_" + picture.SeoFilename.Trim())
            + (targetSize > 0 ? "_" + targetSize.ToString(CultureInfo.InvariantCulture) : string.Empty);

        return $"{storeLocation}images/{name}.{extension}";
    }
}

/*
 * Display record pairing a name and image string with the area and speciality titles and area ID;
 * the constructor fills all five in order.
 */
namespace Evbetro.HubSynchronization.LiteDbModel;

using Avalonia.Media.Imaging;

public class ImageItem
{
    public ImageItem(string name, string image, string area, string speciality, string areaID)
    {
        Name = name;
        Image = image;
        Area = area;
        Speciality = speciality;
        AreaID = areaID;
    }

    public string Name { get; set; }
    public string Image { get; set; }
    public string Area { get; set; }
    public string Speciality { get; set; }
    public string AreaID { get; set; }
}

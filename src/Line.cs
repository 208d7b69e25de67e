namespace PELDEBEX.Client.Phone.Device
{
    /// <summary>
    /// A line of a device, on which calls are placed.
    /// </summary>
    public class Line
    {
        public Line(int id, string name)
        {
            Id = id;
            Name = name;
        }

        public int Id { get; private set; }

        public string Name { get; private set; }
    }
}

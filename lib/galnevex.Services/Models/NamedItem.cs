namespace galnevex.Services.Models
{
    /// <summary>An id with its display name.</summary>
    public class NamedItem<T>
    {
        public T Id { get; set; }
        public string Name { get; set; }

        public NamedItem()
        {
        }

        public NamedItem(T id, string name)
        {
            Id = id;
            Name = name;
        }
    }

    public class NamedItem : NamedItem<int>
    {
    }
}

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

namespace galnevex.Services.Models
{
    /// <summary>A class: its id and name.</summary>
    public class TurmaSimplesModel
    {
        public int Id { get; set; }
        public string Nome { get; set; }
    }
}

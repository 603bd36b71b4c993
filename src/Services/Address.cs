/*
 * Holds one postal address, with map coordinates and a phone number, as plain settable properties
 * that DataRepository fills from JSON.
 */
namespace Services
{
    public class Address
    {
        public string Street { get; set; }
        public string Postalcode { get; set; }
        public string City { get; set; }
        public string Country { get; set; }
        public string Number { get; set; }
        public string Continent { get; set; }
        public double Latitude { get; set; }
        public double Longitude { get; set; }
        public string Phone { get; set; }
    }
}

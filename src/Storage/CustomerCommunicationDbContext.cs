using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Storage.ValueConversion;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using PublisherBackend.CustomerCommunications.Storage.Models;

namespace PublisherBackend.CustomerCommunications.Storage;

/// <summary>
/// The model is the schema: the host creates it with Database.EnsureCreated().
/// </summary>
public class CustomerCommunicationDbContext(DbContextOptions<CustomerCommunicationDbContext> options) : DbContext(options)
{
    public DbSet<DbCustomerCommunication> CustomerCommunications => Set<DbCustomerCommunication>();

    protected override void ConfigureConventions(ModelConfigurationBuilder builder)
    {
        // A JObject handed to EF.Functions.JsonContains goes to the server as JSON text.
        builder.DefaultTypeMapping<JObject>().HasConversion<JObjectConverter>().HasColumnType("json");
    }

    protected override void OnModelCreating(ModelBuilder builder)
    {
        var communication = builder.Entity<DbCustomerCommunication>();
        communication.ToTable("customer_communications");
        communication.Property(x => x.Value).HasConversion<JObjectConverter>().HasColumnType("json");
    }

    public sealed class JObjectConverter() : ValueConverter<JObject, string>(
        value => value.ToString(Formatting.None),
        text => JObject.Parse(text));
}

/*
 * Maps the product configuration entity to the ProductConfig table, and ZalroLioDbContext applies
 * this mapping when building its model.
 */
using GALREVAN.ZalroLio.Entities;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;

namespace GALREVAN.ZalroLio.DB.ProductConfig
{
    public class ProductConfigEntityConfiguration : IEntityTypeConfiguration<ProductConfigEntity>
    {
        public void Configure(EntityTypeBuilder<ProductConfigEntity> builder)
        {
            builder.ToTable("ProductConfig");
        }
    }
}

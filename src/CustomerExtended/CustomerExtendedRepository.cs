/*
 * Reads and writes extended customer profile rows through an EF Core context, scoped by
 * application id. BuildQuery composes an untracked, filtered query that ListAllAsync loads in
 * full. SaveAsync looks up the row by id within the same application. It then either copies the
 * editable fields onto the stored row or inserts the given entity with some fields defaulted from
 * its Respartner values. Finally it saves and clears the change tracker, so the context holds no
 * entities between calls.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Configuration;
using GALREVAN.Framework.Cache;
using GALREVAN.Framework.Common;
using GALREVAN.ZalroLio.DB;
using GALREVAN.ZalroLio.Entities.CustomerProfileExtended;
using GALREVAN.ZalroLio.Entities.Model.CustomerExtended;

namespace GALREVAN.ZalroLio.Business.CustomerExtended
{
    public class CustomerExtendedRepository : ICustomerExtendedRepository
    {
        private readonly ZalroLioDbContext _dbContext;
        private readonly DateTimeConverter _dateTimeConverter;
        public CustomerExtendedRepository(ZalroLioDbContext dbContext, ICacheService cacheService, IConfiguration configuration)
        {
            _dbContext = dbContext;

            // The time zone id comes from configuration key TimeZoneId; a missing key or an id
            // unknown to the host makes FindSystemTimeZoneById throw, so the repository cannot be
            // constructed.
            var clientTimeZoneId = configuration["TimeZoneId"];
            TimeZoneInfo cstZone = TimeZoneInfo.FindSystemTimeZoneById(clientTimeZoneId);
            _dateTimeConverter = new DateTimeConverter(cstZone);
        }
        public virtual async Task<IEnumerable<CustomerProfileExtendedEntity>> ListAllAsync(Guid applicationId, CustomerExtendedQueryModel queryModel)
        {
            var query = BuildQuery(applicationId, queryModel);
            // ToList executes the query and loads every matching row into memory at once, with no
            // paging.
            return query.ToList();
        }

        public virtual async Task<CustomerProfileExtendedEntity> SaveAsync(Guid applicationId, CustomerProfileExtendedEntity entity, Framework.Business.RequestUser actorId)
        {
            // The application id is stamped before the lookup, so any value the caller set is
            // replaced and the row can only be matched or created inside this application.
            entity.ApplicationId = applicationId;

            // AsNoTracking returns a detached copy; a row with the same Id in another application
            // is not found, so the entity goes down the insert path.
            var existing = await _dbContext.CustomerProfileExtendedEntities.AsNoTracking().FirstOrDefaultAsync(e => e.Id == entity.Id && e.ApplicationId == applicationId);

            // Only the fields copied below change on update; Id, ApplicationId and the Respartner
            // code, name and address keep their stored values, while null incoming values
            // overwrite stored ones.
            if (existing != null)
            {
                // Update existing entity
                existing.MaKh = entity.MaKh;
                existing.MaDv = entity.MaDv;
                existing.MaCu = entity.MaCu;
                existing.Kihieu = entity.Kihieu;
                existing.TenKh = entity.TenKh;
                existing.LoaiKh = entity.LoaiKh;
                existing.Srkey = entity.Srkey;
                existing.MaKt = entity.MaKt;
                existing.QuocTe = entity.QuocTe;
                existing.TenQG = entity.TenQG;
                existing.Tengdqt = entity.Tengdqt;
                existing.DiaChi = entity.DiaChi;
                existing.DienThoai = entity.DienThoai;
                existing.MaTinh = entity.MaTinh;
                existing.Fax = entity.Fax;
                existing.Email = entity.Email;
                existing.Dchoadon = entity.Dchoadon;
                existing.Mst = entity.Mst;
                existing.SoTk = entity.SoTk;
                existing.NganHang = entity.NganHang;
                existing.Lh_ten = entity.Lh_ten;
                existing.Lh_DienThoai = entity.Lh_DienThoai;
                existing.Lh_Email = entity.Lh_Email;
                existing.TachHd = entity.TachHd;
                existing.TrangThai = entity.TrangThai;
                existing.GhiChu = entity.GhiChu;
                existing.NguoiCn = entity.NguoiCn;
                existing.NgayCn = entity.NgayCn;
                existing.ThiTruong = entity.ThiTruong;

                // Update attaches the detached copy and marks all its properties modified, so
                // every column is written back, including those not copied above, which keep the
                // values just read.
                _dbContext.CustomerProfileExtendedEntities.Update(existing);
            }
            else
            {
                // On insert, only null fields are filled from Respartner values: MaCu and MaKt
                // null with RespartnerCode K01 gives both K01; an empty string is not null and is
                // kept.
                entity.MaCu ??= entity.RespartnerCode;
                entity.MaKt ??= entity.RespartnerCode;
                entity.TenKh ??= entity.RespartnerName;
                entity.DiaChi ??= entity.RespartnerAddress;
                await _dbContext.CustomerProfileExtendedEntities.AddAsync(entity);
            }

            await _dbContext.SaveChangesAsync();
            // Clearing the tracker detaches both the inserted entity and the updated copy, so a
            // later save on the same context does not meet an instance that is still tracked.
            _dbContext.ChangeTracker.Clear();
            // The caller's entity is returned, so after an update its fields reflect the input,
            // not the stored row.
            return entity;
        }

        /// <summary>
        /// Each non-empty criterion adds another Where, so all supplied filters must hold together.
        /// String filters are case-insensitive substring matches, made by lowering both column and
        /// value. IsNullOrEmpty lets whitespace through, so an Mst of one space keeps only rows
        /// whose Mst contains a space.
        /// </summary>
        private IQueryable<CustomerProfileExtendedEntity> BuildQuery(Guid applicationId, CustomerExtendedQueryModel queryModel)
        {
            var query =
                _dbContext.CustomerProfileExtendedEntities.AsNoTracking().Where(x => x.ApplicationId == applicationId);

            if (!string.IsNullOrEmpty(queryModel.RespartnerCode))
            {
                query = query.Where(x => x.RespartnerCode.ToLower().Contains(queryModel.RespartnerCode.ToLower()));
            }

            if(!string.IsNullOrEmpty(queryModel.RespartnerName))
            {
                query = query.Where(x => x.RespartnerName.ToLower().Contains(queryModel.RespartnerName.ToLower()));
            }

            if(queryModel.ListMacu != null && queryModel.ListMacu.Any())
            {
                // ListMacu is an exact match against MaCu, translated to an IN list; a null or
                // empty list applies no filter.
                query = query.Where(x => queryModel.ListMacu.Contains(x.MaCu));
            }

            if(!string.IsNullOrEmpty(queryModel.MaKt))
            {
                query = query.Where(x => x.MaKt.ToLower().Contains(queryModel.MaKt.ToLower()));
            }

            if(!string.IsNullOrEmpty(queryModel.MaDv))
            {
                query = query.Where(x => x.MaDv.ToLower().Contains(queryModel.MaDv.ToLower()));
            }
            
            if(!string.IsNullOrEmpty(queryModel.MaDv))
            {
                query = query.Where(x => x.MaDv.ToLower().Contains(queryModel.MaDv.ToLower()));
            }

            if(!string.IsNullOrEmpty(queryModel.Kihieu))
            {
                query = query.Where(x => x.Kihieu.ToLower().Contains(queryModel.Kihieu.ToLower()));
            }

            if(!string.IsNullOrEmpty(queryModel.TenKh))
            {
                query = query.Where(x => x.TenKh.ToLower().Contains(queryModel.TenKh.ToLower()));
            }

            if(!string.IsNullOrEmpty(queryModel.LoaiKh))
            {
                query = query.Where(x => x.LoaiKh.ToLower().Contains(queryModel.LoaiKh.ToLower()));
            }

            if(!string.IsNullOrEmpty(queryModel.Srkey))
            {
                query = query.Where(x => x.Srkey.ToLower().Contains(queryModel.Srkey.ToLower()));
            }   

            if(!string.IsNullOrEmpty(queryModel.QuocTe))
            {
                query = query.Where(x => x.QuocTe.ToLower().Contains(queryModel.QuocTe.ToLower()));
            }

            if(!string.IsNullOrEmpty(queryModel.Tengdqt))
            {
                query = query.Where(x => x.Tengdqt.ToLower().Contains(queryModel.Tengdqt.ToLower()));
            }

            if(!string.IsNullOrEmpty(queryModel.DiaChi))
            {
                query = query.Where(x => x.DiaChi.ToLower().Contains(queryModel.DiaChi.ToLower()));
            }

            if (!string.IsNullOrEmpty(queryModel.DienThoai))
            {
                query = query.Where(x => x.DienThoai.ToLower().Contains(queryModel.DienThoai.ToLower()));
            }

            if (!string.IsNullOrEmpty(queryModel.Email))
            {
                query = query.Where(x => x.Email.ToLower().Contains(queryModel.Email.ToLower()));
            }   

            if(!string.IsNullOrEmpty(queryModel.Fax))
            {
                query = query.Where(x => x.Fax.ToLower().Contains(queryModel.Fax.ToLower()));
            }

            if(!string.IsNullOrEmpty(queryModel.MaTinh))
            {
                query = query.Where(x => x.MaTinh.ToLower().Contains(queryModel.MaTinh.ToLower()));
            }

            if(!string.IsNullOrEmpty(queryModel.Dchoadon))
            {
                query = query.Where(x => x.Dchoadon.ToLower().Contains(queryModel.Dchoadon.ToLower()));
            }

            if(!string.IsNullOrEmpty(queryModel.Mst))
            {
                query = query.Where(x => x.Mst.ToLower().Contains(queryModel.Mst.ToLower()));
            }

            if(!string.IsNullOrEmpty(queryModel.SoTk))
            {
                query = query.Where(x => x.SoTk.ToLower().Contains(queryModel.SoTk.ToLower()));
            }

            if(!string.IsNullOrEmpty(queryModel.NganHang))
            {
                query = query.Where(x => x.NganHang.ToLower().Contains(queryModel.NganHang.ToLower()));
            }


            // Unlike the filters above, a row matches if any one of MaKt, TenKh or Tengdqt
            // contains the term, and only the term is lowered, not the columns, so case handling
            // follows the database collation.
            if (!string.IsNullOrEmpty(queryModel.FullTextSearch))
            {
                string ts = queryModel.FullTextSearch;
                query = query.Where(x => x.MaKt.Contains(ts.ToLower())
                    || x.TenKh.Contains(ts.ToLower()) ||
                    x.Tengdqt.Contains(ts.ToLower()));
            }
            return query;
        }
    }

}

/*
 * Saves a stock cost balance header with its lines in one transaction and can approve it. It
 * checks that the section is a child COA code and that each line's sign matches the IN or OUT
 * direction. It then creates the header, or updates an unapproved one after deleting its lines.
 * Lines are numbered and inserted, discounts and header totals are recomputed, the header is
 * optionally approved, and the branch document counter is advanced. Failures are logged and
 * rethrown.
 */
using System.Data;
using Npgsql;
using DalviVex.Api.Contracts;

namespace DalviVex.Api.Data;

public sealed partial class OracleSalesGateway : IOracleSalesGateway
{
    /// <summary>
    /// The request object is modified: for a new header x.Id receives the generated id, which the
    /// rest of the method and the response rely on.
    /// </summary>
    public async Task<ApproveStockBalanceResponse> ApproveStockAdjustmentAsync(ApproveStockBalanceRequest x, CancellationToken ct)
    {
        await EnsureMasterTablesAsync(false, ct);
        try
        {
            var ld = x.LineDate.ToDateTime(TimeOnly.MinValue);
            return await OpenConnectionAsync(false, async cn =>
            {
                await using var tr = await cn.BeginTransactionAsync(ct);
                try
                {
                    var coaChildren = await GetChildCoaSectionCodesAsync(cn, ct);
                    if (!coaChildren.Contains(x.SectionNo))
                    {
                        throw new InvalidOperationException("يجب أن يكون SectionNo حساباً فرعياً في دليل الحسابات (COA) — قسم الرصيد المعتمد.");
                    }

                    // Any value other than "OUT" after trimming and upper-casing, including null,
                    // is treated as IN.
                    var typ = (x.TransactionType ?? "IN").Trim().ToUpperInvariant() == "OUT" ? "OUT" : "IN";
                    var opSign = typ == "OUT" ? -1m : 1m;

                    // Zero-quantity lines are skipped here and are never inserted. IN lines need a
                    // positive quantity and a non-negative cost; OUT lines need a negative
                    // quantity.
                    foreach (var ln in x.Lines.Where(l => l.Qty != 0m))
                    {
                        if (typ == "IN")
                        {
                            if (ln.Qty <= 0m)
                                throw new InvalidOperationException($"في وضع تصميم الرصيد = IN ($DIRIN / zatca_rasid) كمية الصف {ln.IcProductNo} يجب أن تكون موجبة.");
                            if (ln.Cost < 0)
                                throw new InvalidOperationException($"IN ($DIRIN/zatca_rasid): تكلفة الصف {ln.IcProductNo} لا يمكن أن تكون سالبة.");
                        }
                        else if (ln.Qty >= 0m)
                            throw new InvalidOperationException($"في وضع تصميم الرصيد = OUT ($DIROUT / zatca_saeed) كمية الصف {ln.IcProductNo} يجب أن تكون سالبة (النظام يربط $QTS/$QTY بإشارة الصف).");
                    }

                    var isNew = false;
                    if (x.Id == null)
                    {
                        isNew = true;
                        // The new id is the table maximum plus one, or 1 on an empty table. The
                        // header starts with zero counts and totals, which
                        // FinalizeBalanceHeaderTotalsAsync fills in later.
                        var idCmd = new NpgsqlCommand("SELECT COALESCE(MAX(id),0)+1 FROM public.stock_cost_balance;", cn, tr) { CommandTimeout = 300 };
                        var nid = Convert.ToInt64(await idCmd.ExecuteScalarAsync(ct));
                        await new NpgsqlCommand(
                                @"INSERT INTO public.stock_cost_balance (id,company,branch,warehouse_code,line_date,coa_account_no,remark,doc_no,transaction_type,item_count,total_qty_signed,value_total,product_type)
VALUES (@id,@comp,@br,@wh,@ld,@coa,@rem,@doc,@ty,@ic,@tq,@vt,@pt);", cn, tr) { CommandTimeout = 300 }
                            .WithParam("id", nid)
                            .WithParam("comp", x.CompanyNo)
                            .WithParam("br", x.BranchNo)
                            .WithParam("wh", x.WarehouseCode.Trim())
                            .WithParam("ld", ld)
                            .WithParam("coa", x.SectionNo)
                            .WithParam("rem", StockBalanceRemarks.StampHeader(x.Remark, typ))
                            .WithParam("doc", (object?)x.DocNumber?.Trim() ?? DBNull.Value)
                            .WithParam("ty", typ)
                            .WithParam("ic", 0)
                            .WithParam("tq", 0)
                            .WithParam("vt", 0m)
                            .WithParam("pt", x.ProductType.Trim())
                            .ExecuteNonQueryAsync(ct);

                        // Writing the id back lets the shared code below use x.Id.Value for both
                        // new and existing headers.
                        x.Id = nid;
                    }
                    else
                    {
                        var cur = await new NpgsqlCommand("SELECT COALESCE(approved,false) FROM public.stock_cost_balance WHERE id=@i AND COALESCE(deleted,false)=false;", cn, tr) { CommandTimeout = 120 }
                            .WithParam("i", x.Id.Value)
                            .ExecuteScalarAsync(ct);
                        // A null result means the header is missing or marked deleted; an approved
                        // header is rejected on the next check.
                        if (cur == null || cur == DBNull.Value)
                            throw new InvalidOperationException("رأس الرصيد غير موجود أو محذوف منطقياً: " + x.Id);
                        if (Convert.ToBoolean(cur))
                            throw new InvalidOperationException("لا يمكن تعديل رصيد معتمد: " + x.Id);

                        await new NpgsqlCommand(
                                @"UPDATE public.stock_cost_balance SET
  company=@comp,branch=@br,warehouse_code=@wh,line_date=@ld,coa_account_no=@coa,remark=@rem,doc_no=@doc,transaction_type=@ty,product_type=@pt
WHERE id=@i;", cn, tr) { CommandTimeout = 300 }
                            .WithParam("comp", x.CompanyNo)
                            .WithParam("br", x.BranchNo)
                            .WithParam("wh", x.WarehouseCode.Trim())
                            .WithParam("ld", ld)
                            .WithParam("coa", x.SectionNo)
                            .WithParam("rem", StockBalanceRemarks.StampHeader(x.Remark, typ))
                            .WithParam("doc", (object?)x.DocNumber?.Trim() ?? DBNull.Value)
                            .WithParam("ty", typ)
                            .WithParam("pt", x.ProductType.Trim())
                            .WithParam("i", x.Id.Value)
                            .ExecuteNonQueryAsync(ct);

                        // The old line_no range is read before the delete so that discounts can be
                        // recomputed for each old line number once the lines are gone. With no
                        // lines, the range defaults to 1..1.
                        var oldRange = await new NpgsqlCommand("SELECT COALESCE(MIN(line_no),1), COALESCE(MAX(line_no),1) FROM public.stock_cost_balance_line WHERE bal_id=@b;", cn, tr) { CommandTimeout = 300 }
                            .WithParam("b", x.Id.Value)
                            .ExecuteReaderAsync(ct);
                        var oldMin = 1;
                        var oldMax = 1;
                        {
                            await using var or0 = (NpgsqlDataReader)oldRange;
                            if (await or0.ReadAsync(ct))
                            {
                                oldMin = or0.IsDBNull(0) ? 1 : Convert.ToInt32(or0.GetValue(0));
                                oldMax = or0.IsDBNull(1) ? 1 : Convert.ToInt32(or0.GetValue(1));
                            }
                        }

                        await new NpgsqlCommand("DELETE FROM public.stock_cost_balance_line WHERE bal_id=@b;", cn, tr) { CommandTimeout = 300 }.WithParam("b", x.Id.Value).ExecuteNonQueryAsync(ct);
                        for (var ln = oldMin; ln <= oldMax; ln++)
                            await RecomputeBalanceLineDiscountAsync(cn, tr, x.Id.Value, ln, ct);
                    }

                    // After the delete, or for a new header, no lines exist, so numbering restarts
                    // at 1.
                    var nliCmd = new NpgsqlCommand("SELECT COALESCE(MAX(line_no),0)+1 FROM public.stock_cost_balance_line WHERE bal_id=@b;", cn, tr) { CommandTimeout = 300 };
                    nliCmd.Parameters.Add(nliCmd.CreateParameter()); nliCmd.Parameters[0].ParameterName = "b"; nliCmd.Parameters[0].Value = x.Id.Value;
                    var nextLn = Convert.ToInt64(await nliCmd.ExecuteScalarAsync(ct));

                    // The increment inside Select runs during ToList and gives consecutive
                    // numbers, leaving nextLn one past the last. Price is UnitPrice when positive,
                    // else Cost. Cost is kept when positive, or when both Qty and UnitPrice are
                    // positive; otherwise it falls back to Price if positive, then UnitPrice, then
                    // Cost. Example: Qty -2, Cost 0, Price 5 gives Cost 5.
                    var prepared = x.Lines
                        .Where(l => l.Qty != 0m)
                        .Select(l => (No: nextLn++, ItemNo: l.IcProductNo, Qty: l.Qty,
                            Price: l.UnitPrice is > 0 ? l.UnitPrice!.Value : l.Cost,
                            Cost: l.Cost is > 0 || l.Qty > 0 && l.UnitPrice > 0 ? l.Cost : (l.Price > 0 ? l.Price : l.UnitPrice ?? l.Cost)))
                        .ToList();

                    const string lineIns = @"INSERT INTO public.stock_cost_balance_line (id,company,branch,section_no,line_date,doc_no,bal_id,line_no,item_no,qty,price,cost) VALUES (@id,@comp,@br,@sec,@ld,@doc,@b,@ln,@it,@q,@pr,@cs);";
                    await using (var icmd = new NpgsqlCommand(lineIns, cn, tr) { CommandTimeout = 300 })
                    {
                        // The parameters are created once and reassigned for each line; their
                        // values are set by index, so this order must match the assignments below.
                        icmd.Parameters.Add(icmd.CreateParameter()); icmd.Parameters[0].ParameterName = "comp";
                        icmd.Parameters.Add(icmd.CreateParameter()); icmd.Parameters[1].ParameterName = "br";
                        icmd.Parameters.Add(icmd.CreateParameter()); icmd.Parameters[2].ParameterName = "sec";
                        icmd.Parameters.Add(icmd.CreateParameter()); icmd.Parameters[3].ParameterName = "ld";
                        icmd.Parameters.Add(icmd.CreateParameter()); icmd.Parameters[4].ParameterName = "doc";
                        icmd.Parameters.Add(icmd.CreateParameter()); icmd.Parameters[5].ParameterName = "b";
                        icmd.Parameters.Add(icmd.CreateParameter()); icmd.Parameters[6].ParameterName = "ln";
                        icmd.Parameters.Add(icmd.CreateParameter()); icmd.Parameters[7].ParameterName = "it";
                        icmd.Parameters.Add(icmd.CreateParameter()); icmd.Parameters[8].ParameterName = "q";
                        icmd.Parameters.Add(icmd.CreateParameter()); icmd.Parameters[9].ParameterName = "pr";
                        icmd.Parameters.Add(icmd.CreateParameter()); icmd.Parameters[10].ParameterName = "cs";
                        icmd.Parameters.Add(icmd.CreateParameter()); icmd.Parameters[11].ParameterName = "id";

                        // Line ids continue from the table-wide maximum, not from this header's
                        // lines, and rise by one per inserted line.
                        var lidS = new NpgsqlCommand("SELECT COALESCE(MAX(id),0) FROM public.stock_cost_balance_line;", cn, tr) { CommandTimeout = 300 };
                        var baseI = Convert.ToInt64(await lidS.ExecuteScalarAsync(ct));
                        var ix = baseI;
                        foreach (var pr in prepared)
                        {
                            ix++;
                            await new NpgsqlCommand("SELECT 1 FROM public.items WHERE no=@inm LIMIT 1;", cn, tr) { CommandTimeout = 30 }.WithParam("inm", pr.ItemNo).ExecuteScalarAsync(ct);
                            // A cost that is not positive is replaced by 1 for IN and -1 for OUT.
                            // Example: an OUT line with cost 0 is stored with cost -1.
                            var cost = pr.Cost is > 0 ? pr.Cost : (typ == "OUT" ? -1m : 1m);

                            if (typ == "IN")
                            {
                                if (cost < 0)
                                    throw new InvalidOperationException($"IN ($DIRIN/zatca_rasid): التكلفة سالبة في الصف الصنف {pr.ItemNo}.");
                            }
                            else if (pr.Qty >= 0m)
                                throw new InvalidOperationException($"OUT ($DIROUT/zatca_saeed): كمية الصف مع الصنف {pr.ItemNo} يجب أن تكون سالبة.");

                            icmd.Parameters[0].Value = x.CompanyNo;
                            icmd.Parameters[1].Value = x.BranchNo;
                            icmd.Parameters[2].Value = x.SectionNo;
                            icmd.Parameters[3].Value = ld;
                            icmd.Parameters[4].Value = (object?)x.DocNumber?.Trim() ?? DBNull.Value;
                            icmd.Parameters[5].Value = x.Id.Value;
                            icmd.Parameters[6].Value = pr.No;
                            icmd.Parameters[7].Value = pr.ItemNo;
                            icmd.Parameters[8].Value = pr.Qty;
                            icmd.Parameters[9].Value = pr.Price;
                            icmd.Parameters[10].Value = cost;
                            icmd.Parameters[11].Value = ix;
                            await icmd.ExecuteNonQueryAsync(ct);
                        }

                        for (var ln0 = (long)nextLn - prepared.Count; ln0 < (long)nextLn; ln0++)
                            await RecomputeBalanceLineDiscountAsync(cn, tr, x.Id.Value, ln0, ct);

                        // The last argument is null for a new header and 1 for an updated one.
                        await FinalizeBalanceHeaderTotalsAsync(cn, tr, x.Id.Value, typ, x.Remark, isNew ? null : 1, ct);
                    }

                    // Approval records ApprovedByUser and the database timestamp in the same
                    // transaction, so it is undone if the commit fails.
                    if (x.ApproveAfterSave)
                    {
                        await new NpgsqlCommand(
                                @"UPDATE public.stock_cost_balance SET approved=true,approved_by=@u,approved_date=CURRENT_TIMESTAMP WHERE id=@i;", cn, tr) { CommandTimeout = 120 }
                            .WithParam("u", x.ApprovedByUser)
                            .WithParam("i", x.Id.Value)
                            .ExecuteNonQueryAsync(ct);
                    }

                    // The branch counter rises to the document number when that number is at most
                    // 15 characters and parses as a long; otherwise it rises to the header id.
                    // GREATEST never lowers it. Example: document "120" with the counter at 100
                    // sets it to 120.
                    if (x.DocNumber is { } d && !string.IsNullOrWhiteSpace(d))
                        await new NpgsqlCommand("UPDATE counter SET val=GREATEST(val, @n) WHERE itemname='stock_balance_doc' AND branch=@b;", cn, tr) { CommandTimeout = 120 }
                            .WithParam("n", d.Length <= 15 && long.TryParse(d.Trim(), out var tt) ? tt : x.Id!.Value)
                            .WithParam("b", x.BranchNo)
                            .ExecuteNonQueryAsync(ct);

                    await tr.CommitAsync(ct);
                    // The message depends on whether the header was new or updated and whether it
                    // was approved.
                    return new ApproveStockBalanceResponse(x.Id!.Value
                        , x.ApproveAfterSave
                            ? $"{(isNew ? "حفظ وإضافة لكمية الرصيد (تصميم المخزون) واعتما" : "حفظ وتحديث وإضافة لكمية الرصيد (تصميم المخزون) واعتما")}.على"
                            : (isNew ? "حفظ وإضافة لكمية الرصيد (تصميم المخزون)" : "حفظ وتحديث وإضافة لكمية الرصيد (تصميم المخزون)"));
                }
                catch
                {
                    await tr.RollbackAsync(ct);
                    throw;
                }
            });
        }
        catch (Exception ex)
        {
            // Errors are logged once here and rethrown, including those raised after the inner
            // rollback.
            _logger.LogError(ex, "ApproveStockAdjustment");
            throw;
        }
    }
}

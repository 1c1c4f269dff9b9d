/*
 * Data access for terminal sign-in, the seller's product catalogue and a few uniqueness checks,
 * all against Oracle through ODP.NET. Each method opens its own connection from ConnectionString
 * and disposes it before returning, so no connection or transaction is shared between calls.
 * Products are soft-deleted by setting STATUS to 'N', and every catalogue query and count reads
 * only rows with STATUS 'Y'. Read methods either show a MessageBox and return what was gathered,
 * or swallow errors and return false or 0. Write methods rethrow a new Exception that carries only
 * the original message.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Windows;
using Oracle.ManagedDataAccess.Client;
using taxpayer_terminal.Models;


namespace taxpayer_terminal.Services;

public partial class DatabaseService
{
    /// <summary>
    /// Calls the terminal_login_V4 stored procedure and copies every output parameter into a
    /// LoginResult as a string, so the caller must interpret flags such as Success or
    /// ForcePasswordChange. No exception is caught here, so a connection or procedure failure
    /// reaches the caller.
    /// </summary>
    public LoginResult TerminalLogin(string username, string password, string mac)
    {
        using var conn = new OracleConnection(ConnectionString);
        using var cmd = new OracleCommand("terminal_login_V4", conn); 
        
        // BindByName is left at its default of false, so ODP.NET binds these parameters by
        // position. The order of the Add calls must match the procedure's parameter list, whatever
        // the names say.
        cmd.CommandType = CommandType.StoredProcedure;
        cmd.Parameters.Add("p_username", OracleDbType.Varchar2).Value = username;
        cmd.Parameters.Add("p_password", OracleDbType.Varchar2).Value = password;
        cmd.Parameters.Add("p_mac", OracleDbType.Varchar2).Value = mac;
        
        // Char and Varchar2 output parameters are given an explicit size so the provider can
        // allocate a buffer for the returned value. A value longer than that size will not fit,
        // for example a message over 400 characters.
        cmd.Parameters.Add("o_success", OracleDbType.Char, 1).Direction = ParameterDirection.Output;
        cmd.Parameters.Add("o_message", OracleDbType.Varchar2, 400).Direction = ParameterDirection.Output;
        cmd.Parameters.Add("o_user_id", OracleDbType.Varchar2, 200).Direction = ParameterDirection.Output;
        cmd.Parameters.Add("o_full_name", OracleDbType.Varchar2, 200).Direction = ParameterDirection.Output;
        cmd.Parameters.Add("o_role_id", OracleDbType.Varchar2, 200).Direction = ParameterDirection.Output;
        cmd.Parameters.Add("o_role_name", OracleDbType.Varchar2, 200).Direction = ParameterDirection.Output;
        cmd.Parameters.Add("o_seller_id", OracleDbType.Varchar2, 200).Direction = ParameterDirection.Output;
        cmd.Parameters.Add("o_seller_name", OracleDbType.Varchar2, 200).Direction = ParameterDirection.Output;
        cmd.Parameters.Add("o_lang", OracleDbType.Varchar2, 10).Direction = ParameterDirection.Output;
        cmd.Parameters.Add("o_force_pwd_change", OracleDbType.Char, 1).Direction = ParameterDirection.Output;
        cmd.Parameters.Add("o_inv_type", OracleDbType.Char, 1).Direction = ParameterDirection.Output;
        cmd.Parameters.Add("o_has_currency", OracleDbType.Char, 1).Direction = ParameterDirection.Output;

        conn.Open();
        cmd.ExecuteNonQuery();

        // Outputs are read by name after execution. The ?. only guards against a null Value, and a
        // parameter the procedure leaves unset is still turned into a string.
        return new LoginResult
        {
            Success = cmd.Parameters["o_success"].Value?.ToString(),
            Message = cmd.Parameters["o_message"].Value?.ToString(),
            UserId = cmd.Parameters["o_user_id"].Value?.ToString(),
            FullName = cmd.Parameters["o_full_name"].Value?.ToString(),
            RoleId = cmd.Parameters["o_role_id"].Value?.ToString(),
            RoleName = cmd.Parameters["o_role_name"].Value?.ToString(),
            SellerId = cmd.Parameters["o_seller_id"].Value?.ToString(),
            SellerName = cmd.Parameters["o_seller_name"].Value?.ToString(),
            Lang = cmd.Parameters["o_lang"].Value?.ToString(),
            ForcePasswordChange = cmd.Parameters["o_force_pwd_change"].Value?.ToString(),
            InvoiceType = cmd.Parameters["o_inv_type"].Value?.ToString(),
            HasCurrency = cmd.Parameters["o_has_currency"].Value?.ToString()
        };
    }

    /// <summary>
    /// Loads all active products of one seller, joined to their service name and, through the left
    /// join, an optional unit name. On any error it shows a dialog and returns the rows read before
    /// the failure, which may be none.
    /// </summary>
    public List<TelService> GetServicesBySeller(string sellerId)
    {
        var list = new List<TelService>();
        string query = @"SELECT T1.ID,	
                        T1.CATEGORY_ID SERVICE_ID,T2.SERVICE_NAME,	
                        T1.PRODUCT_CODE,	T1.PRODUCT_NAME,	LOCAL_NAME,	
                        SPECIFICATION,	T1.UNIT UNIT_ID , T3.UNIT_NAME,	PRICE,	DESCRIPTION,	
                        T1.SELLER_ID,	T1.STATUS FROM 
                        TEL_PRODUCT T1
                        JOIN TEL_SERVICE T2 ON T2.ID = T1.CATEGORY_ID
                        LEFT JOIN TEL_MEASURING_UNIT T3 ON T3.ID = T1.UNIT
                        WHERE T1.SELLER_ID =  :sellerId and T1.STATUS = 'Y' ";

        try
        {
            using (var connection = new OracleConnection(ConnectionString))
            using (var cmd = new OracleCommand(query, connection))
            {
                // The string sellerId is bound with an Int32 type, and the command binds by
                // position, so this single parameter fills :sellerId.
                cmd.Parameters.Add("sellerId", OracleDbType.Int32).Value = sellerId;
                connection.Open();

                using var reader = cmd.ExecuteReader();
                while (reader.Read())
                {
                    // Reader indexes follow the SELECT order. Index 11 is SELLER_ID and is not
                    // mapped, and index 12 is STATUS, which falls back to "Y" when null. Null
                    // numbers become 0 and null text becomes an empty string.
                    list.Add(new TelService
                    {
                        ID = reader.IsDBNull(0) ? 0 : Convert.ToInt32(reader.GetValue(0)),
                        SERVICE_ID = reader.IsDBNull(1) ? 0 : Convert.ToInt32(reader.GetValue(1)),
                        SERVICE_NAME = reader.IsDBNull(2) ? string.Empty : reader.GetString(2),
                        PRODUCT_CODE = reader.IsDBNull(3) ? string.Empty : reader.GetString(3),
                        PRODUCT_NAME = reader.IsDBNull(4) ? string.Empty : reader.GetString(4),
                        LOCAL_NAME = reader.IsDBNull(5) ? string.Empty : reader.GetString(5),
                        SPECIFICATION = reader.IsDBNull(6) ? string.Empty : reader.GetString(6),
                        UNIT_ID = reader.IsDBNull(7) ? 0 : Convert.ToInt32(reader.GetValue(7)),
                        UNIT_NAME = reader.IsDBNull(8) ? string.Empty : reader.GetString(8),
                        PRICE = reader.IsDBNull(9) ? 0 : Convert.ToDecimal(reader.GetValue(9)),
                        DESCRIPTION = reader.IsDBNull(10) ? string.Empty : reader.GetString(10),
                        STATUS = reader.IsDBNull(12) ? "Y" : reader.GetString(12),
                    });
                }
            }
        }
        catch (Exception ex)
        {
            MessageBox.Show("Error loading services: " + ex.Message);
        }
        return list;
    }

    /// <summary>
    /// Inserts one product row with STATUS fixed to 'Y'. It returns true when at least one row was
    /// affected. A failure surfaces as a new Exception prefixed "Database Error: ".
    /// </summary>
    public bool InsertProduct(TelProduct product)
    {
        string query = @"INSERT INTO TEL_PRODUCT (CATEGORY_ID, PRODUCT_CODE, PRODUCT_NAME, 
                   LOCAL_NAME, SPECIFICATION, UNIT, PRICE, DESCRIPTION, SELLER_ID, STATUS) 
                   VALUES (:catId, :pCode, :pName, :lName, :spec, :unit, :price, :pDesc, :sId, 'Y')";


        using (var connection = new OracleConnection(ConnectionString))
        {
            try
            {
                using (var command = new OracleCommand(query, connection))
                {

                    // Bound by position, so this Add order must match the :catId through :sId
                    // order in the VALUES list. SERVICE_ID from the model fills CATEGORY_ID, and
                    // UNIT_ID is sent as Varchar2.
                    command.Parameters.Add("catId", OracleDbType.Int32).Value = product.SERVICE_ID;
                    command.Parameters.Add("pCode", OracleDbType.Varchar2).Value = product.PRODUCT_CODE;
                    command.Parameters.Add("pName", OracleDbType.Varchar2).Value = product.PRODUCT_NAME;
                    command.Parameters.Add("lName", OracleDbType.Varchar2).Value = product.LOCAL_NAME;
                    command.Parameters.Add("spec", OracleDbType.Varchar2).Value = product.SPECIFICATION;
                    command.Parameters.Add("unit", OracleDbType.Varchar2).Value = product.UNIT_ID;
                    command.Parameters.Add("price", OracleDbType.Decimal).Value = product.PRICE;
                    command.Parameters.Add("pDesc", OracleDbType.Varchar2).Value = product.DESCRIPTION;
                    command.Parameters.Add("sId", OracleDbType.Int32).Value = product.SELLER_ID;

                    connection.Open();
                    return command.ExecuteNonQuery() > 0;
                }
            }
            catch (Exception ex)
            {
                throw new Exception("Database Error: " + ex.Message);
            }
            finally
            {
                connection.Close();
            }
        }
    }

    /// <summary>
    /// Saves an edit so that products already used on invoices keep their old row. If any
    /// TEL_INVOICE_DETAIL line refers to product.ID, that row is set to 'N' and a new active row is
    /// inserted with the edited values. Otherwise the row is updated in place. Either path ends in
    /// Commit and returns true. Any exception triggers Rollback and a rethrow.
    /// </summary>
    public bool UpdateProduct(TelProduct product)
    {
        using (var connection = new OracleConnection(ConnectionString))
        {
            // The connection is opened before BeginTransaction because a transaction can only be
            // started on an open connection.
            connection.Open();

            using (var transaction = connection.BeginTransaction())
            {
                try
                {
                    string checkLog = "SELECT COUNT(*) FROM TEL_INVOICE_DETAIL WHERE PRODUCT_ID = :pId";
                    using (var checkCmd = new OracleCommand(checkLog, connection))
                    {
                        checkCmd.Parameters.Add("pId", OracleDbType.Int32).Value = product.ID;

                        // COUNT(*) always returns one row, so ExecuteScalar yields a number here
                        // and not null.
                        int logCount = Convert.ToInt32(checkCmd.ExecuteScalar());

                        if (logCount > 0)
                        {
                            // The old row is only deactivated, not deleted, so invoice lines that
                            // point at its ID still resolve. Callers should expect the product to
                            // get a new ID whenever this branch runs.
                            string disableOld = "UPDATE TEL_PRODUCT SET STATUS = 'N' WHERE ID = :pId";
                            using (var cmd1 = new OracleCommand(disableOld, connection))
                            {
                                cmd1.Parameters.Add("pId", OracleDbType.Int32).Value = product.ID;
                                cmd1.ExecuteNonQuery();
                            }

                            // The new row carries the same fields as InsertProduct, taken from the
                            // edited model. product.ID itself is not sent.
                            string insertNew = @"INSERT INTO TEL_PRODUCT 
                (CATEGORY_ID, PRODUCT_CODE, PRODUCT_NAME, LOCAL_NAME, SPECIFICATION, UNIT, PRICE, DESCRIPTION, SELLER_ID, STATUS) 
                VALUES 
                (:catId, :pCode, :pName, :lName, :spec, :unit, :price, :pDesc, :sellerId, 'Y')";

                            using (var cmd2 = new OracleCommand(insertNew, connection))
                            {
                                cmd2.Parameters.Add("catId", OracleDbType.Int32).Value = product.SERVICE_ID;
                                cmd2.Parameters.Add("pCode", OracleDbType.Varchar2).Value = product.PRODUCT_CODE;
                                cmd2.Parameters.Add("pName", OracleDbType.Varchar2).Value = product.PRODUCT_NAME;
                                cmd2.Parameters.Add("lName", OracleDbType.Varchar2).Value = product.LOCAL_NAME;
                                cmd2.Parameters.Add("spec", OracleDbType.Varchar2).Value = product.SPECIFICATION;
                                cmd2.Parameters.Add("unit", OracleDbType.Varchar2).Value = product.UNIT_ID;
                                cmd2.Parameters.Add("price", OracleDbType.Decimal).Value = product.PRICE;
                                // Unlike InsertProduct, a null DESCRIPTION is sent explicitly as
                                // DBNull.Value.
                                cmd2.Parameters.Add("pDesc", OracleDbType.Varchar2).Value = product.DESCRIPTION ?? (object)DBNull.Value;
                                cmd2.Parameters.Add("sellerId", OracleDbType.Int32).Value = product.SELLER_ID;

                                cmd2.ExecuteNonQuery();
                            }
                        }
                        else
                        {
                            // This in-place update leaves SELLER_ID and STATUS unchanged, and the
                            // row keeps its ID.
                            string updateQuery = @"UPDATE TEL_PRODUCT SET 
                               CATEGORY_ID = :catId, 
                               PRODUCT_CODE = :pCode, 
                               PRODUCT_NAME = :pName, 
                               LOCAL_NAME = :lName, 
                               SPECIFICATION = :spec, 
                               UNIT = :unit, 
                               PRICE = :price, 
                               DESCRIPTION = :pDesc 
                               WHERE ID = :pId";

                            using (var command = new OracleCommand(updateQuery, connection))
                            {
                                command.Parameters.Add("catId", OracleDbType.Int32).Value = product.SERVICE_ID;
                                command.Parameters.Add("pCode", OracleDbType.Varchar2).Value = product.PRODUCT_CODE;
                                command.Parameters.Add("pName", OracleDbType.Varchar2).Value = product.PRODUCT_NAME;
                                command.Parameters.Add("lName", OracleDbType.Varchar2).Value = product.LOCAL_NAME;
                                command.Parameters.Add("spec", OracleDbType.Varchar2).Value = product.SPECIFICATION;
                                command.Parameters.Add("unit", OracleDbType.Varchar2).Value = product.UNIT_ID;
                                command.Parameters.Add("price", OracleDbType.Decimal).Value = product.PRICE;
                                command.Parameters.Add("pDesc", OracleDbType.Varchar2).Value = product.DESCRIPTION ?? (object)DBNull.Value;
                                // Positional binding again: pId is added last because :pId is the
                                // last placeholder, after :pDesc.
                                command.Parameters.Add("pId", OracleDbType.Int32).Value = product.ID;

                                command.ExecuteNonQuery();
                            }
                        }
                    }

                    transaction.Commit();
                    return true;
                }
                catch (Exception ex)
                {
                    // Rollback runs before the rethrow so that neither the deactivation nor the
                    // insert is committed when only one of them succeeded. Only ex.Message is
                    // passed on, with a fixed prefix.
                    transaction.Rollback();
                    throw new Exception("خطأ أثناء معالجة تحديث المنتج: " + ex.Message);
                }
            }
        }
    }
    /// <summary>
    /// Soft delete: sets STATUS to 'N' so the row drops out of every STATUS = 'Y' query in this
    /// class. It returns false when no row has that ID, because zero rows were affected.
    /// </summary>
    public bool DeleteProduct(int productId)
    {
        string query = "UPDATE TEL_PRODUCT SET STATUS = 'N' WHERE ID = :pId";

        using (var connection = new OracleConnection(ConnectionString))
        {
            try
            {
                using (var command = new OracleCommand(query, connection))
                {
                    command.Parameters.Add("pId", OracleDbType.Int32).Value = productId;
                    connection.Open();
                    return command.ExecuteNonQuery() > 0;
                }
            }
            catch (Exception ex)
            {
                throw new Exception("حدث خطأ أثناء الحذف من قاعدة البيانات: " + ex.Message);
            }
            finally
            {
                connection.Close();
            }
        }
    }

    /// <summary>
    /// Runs caller-supplied SQL and turns each row into a LookupItem. Column 0 becomes the display
    /// text D and column 1 is kept as the raw object R, so R can be DBNull.Value. The query must
    /// return at least two columns, or reader[1] throws and the error is rethrown as "Lookup Error:
    /// ".
    /// </summary>
    public List<LookupItem> FetchLookup(string sql, List<OracleParameter> parameters = null)
    {
        var items = new List<LookupItem>();
        try
        {
            using (var conn = new OracleConnection(ConnectionString))
            {
                using (var cmd = new OracleCommand(sql, conn))
                {
                    if (parameters != null)
                    {
                        // Parameters are added as given. Because BindByName is not set, their list
                        // order must match the placeholder order in sql.
                        cmd.Parameters.AddRange(parameters.ToArray());
                    }

                    conn.Open();
                    using (var reader = cmd.ExecuteReader())
                    {
                        while (reader.Read())
                        {
                            // A database NULL in column 0 arrives as DBNull, whose ToString is an
                            // empty string. The ?? only covers a null reference.
                            items.Add(new LookupItem
                            {
                                D = reader[0]?.ToString() ?? string.Empty,
                                R = reader[1]
                            });
                        }
                    }
                }
            }
        }
        catch (Exception ex)
        {
            throw new Exception("Lookup Error: " + ex.Message);
        }
        return items;
    }

    /// <summary>
    /// Reports whether an active product of this seller already has exactly this name, comparing as
    /// the database compares strings with no UPPER applied. Any error returns false, so a failed
    /// check reads the same as "name not taken".
    /// </summary>
    public bool IsProductNameExists(string productName, int sellerId)
    {
        string query = "SELECT COUNT(*) FROM TEL_PRODUCT WHERE PRODUCT_NAME = :pName AND SELLER_ID = :sId AND STATUS = 'Y'";
        try
        {
            using (var conn = new OracleConnection(ConnectionString))
            using (var cmd = new OracleCommand(query, conn))
            {
                cmd.Parameters.Add("pName", OracleDbType.Varchar2).Value = productName;
                cmd.Parameters.Add("sId", OracleDbType.Int32).Value = sellerId;
                conn.Open();

                int count = Convert.ToInt32(cmd.ExecuteScalar());
                return count > 0;
            }
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// Checks whether an active login name is already in use, ignoring case through UPPER on both
    /// sides, so "Admin" matches "ADMIN". In edit mode with a pId, the user's own row is excluded
    /// and the search is limited to the seller. Otherwise the name is checked across all sellers.
    /// Any error returns false.
    /// </summary>
    public bool IsLoginNameExists(string LoginName, int sellerId, bool _isEditMode, int? pId = null)
    {
        if (_isEditMode && pId.HasValue)
        {
            // Placeholders appear in the order pName, sId, pId, which the positional Add calls
            // below follow.
            string query = "SELECT COUNT(*) FROM TEL_USER_INFO WHERE UPPER(LOGIN_NAME) = UPPER(:pName) AND SELLER_ID = :sId AND STATUS = 'Y' AND ID != :pId";

            try
            {
                using (var conn = new OracleConnection(ConnectionString))
                using (var cmd = new OracleCommand(query, conn))
                {

                    cmd.Parameters.Add("pName", OracleDbType.Varchar2).Value = LoginName;
                    cmd.Parameters.Add("sId", OracleDbType.Int32).Value = sellerId;
                    cmd.Parameters.Add("pId", OracleDbType.Int32).Value = pId.Value;

                    conn.Open();
                    int count = Convert.ToInt32(cmd.ExecuteScalar());
                    return count > 0;
                }
            }
            catch
            {
                return false;
            }
        }
        else
        {
            // Without an ID to exclude, for example on create or when pId is null in edit mode,
            // sellerId is not used and the check is global.
            string query = "SELECT COUNT(*) FROM TEL_USER_INFO WHERE UPPER(LOGIN_NAME) = UPPER(:pName) AND STATUS = 'Y'";

            try
            {
                using (var conn = new OracleConnection(ConnectionString))
                using (var cmd = new OracleCommand(query, conn))
                {
                    cmd.Parameters.Add("pName", OracleDbType.Varchar2).Value = LoginName;


                    conn.Open();

                    int count = Convert.ToInt32(cmd.ExecuteScalar());
                    return count > 0;
                }
            }
            catch
            {
                return false;
            }
        }
    }

    /// <summary>
    /// Returns one page of the seller's active products, newest ID first, optionally filtered by a
    /// search term. For example, pageNumber 3 and pageSize 20 give an offset of 40, so rows 41 to
    /// 60 are returned. Errors are shown in a dialog and the rows read so far are returned.
    /// </summary>
    public List<TelService> GetServicesPaged(string sellerId, int pageNumber, int pageSize, string search = "")
    {
        int offset = (pageNumber - 1) * pageSize;
        var list = new List<TelService>();

        // The search clause is only spliced in when a term is present, so the :search parameter
        // must be added under the same condition below. The term itself is always bound and never
        // concatenated into the SQL.
        string searchClause = string.IsNullOrWhiteSpace(search)
            ? ""
            : @" AND (UPPER(T1.PRODUCT_NAME) LIKE :search  OR UPPER(T1.PRODUCT_CODE) LIKE :search OR UPPER(T2.SERVICE_NAME) LIKE :search OR TO_CHAR(PRICE) LIKE :search OR UPPER(SPECIFICATION) LIKE :search OR UPPER(DESCRIPTION) LIKE :search OR UPPER(T3.UNIT_NAME) LIKE :search)";

        // Unlike GetServicesBySeller, this SELECT ends with STATUS at index 11 and CAT_TYPE at
        // index 12.
        string query = $@"SELECT T1.ID, T1.CATEGORY_ID SERVICE_ID, T2.SERVICE_NAME,	
            T1.PRODUCT_CODE, T1.PRODUCT_NAME, LOCAL_NAME,	
            SPECIFICATION, T1.UNIT UNIT_ID, T3.UNIT_NAME, PRICE, DESCRIPTION, T1.STATUS,T2.CAT_TYPE 
            FROM TEL_PRODUCT T1
            JOIN TEL_SERVICE T2 ON T2.ID = T1.CATEGORY_ID
            LEFT JOIN TEL_MEASURING_UNIT T3 ON T3.ID = T1.UNIT
            WHERE T1.SELLER_ID = :sellerId AND T1.STATUS = 'Y' {searchClause}
            ORDER BY T1.ID DESC
            OFFSET :offset ROWS FETCH NEXT :pageSize ROWS ONLY";

        try
        {
            using (var connection = new OracleConnection(ConnectionString))
            using (var cmd = new OracleCommand(query, connection))
            {
                // BindByName is required here because :search appears up to seven times. Binding
                // by name lets one parameter fill all of them, and the Add order no longer
                // matters.
                cmd.BindByName = true;

                cmd.Parameters.Add("sellerId", OracleDbType.Varchar2).Value = sellerId;

                if (!string.IsNullOrWhiteSpace(search))
                    cmd.Parameters.Add("search", OracleDbType.Varchar2).Value = $"%{search.ToUpper()}%";

                cmd.Parameters.Add("offset", OracleDbType.Int32).Value = offset;
                cmd.Parameters.Add("pageSize", OracleDbType.Int32).Value = pageSize;

                connection.Open();
                using var reader = cmd.ExecuteReader();
                while (reader.Read())
                {
                    // STATUS at index 11 is not mapped. A null CAT_TYPE falls back to 55.
                    list.Add(new TelService
                    {
                        ID = reader.IsDBNull(0) ? 0 : Convert.ToInt32(reader.GetValue(0)),
                        SERVICE_ID = reader.IsDBNull(1) ? 0 : Convert.ToInt32(reader.GetValue(1)),
                        SERVICE_NAME = reader.IsDBNull(2) ? "" : reader.GetString(2),
                        PRODUCT_CODE = reader.IsDBNull(3) ? "" : reader.GetString(3),
                        PRODUCT_NAME = reader.IsDBNull(4) ? "" : reader.GetString(4),
                        LOCAL_NAME = reader.IsDBNull(5) ? "" : reader.GetString(5),
                        SPECIFICATION = reader.IsDBNull(6) ? "" : reader.GetString(6),
                        UNIT_ID = reader.IsDBNull(7) ? 0 : Convert.ToInt32(reader.GetValue(7)),
                        UNIT_NAME = reader.IsDBNull(8) ? "" : reader.GetString(8),
                        PRICE = reader.IsDBNull(9) ? 0 : Convert.ToDecimal(reader.GetValue(9)),
                        DESCRIPTION = reader.IsDBNull(10) ? "" : reader.GetString(10),
                        CAT_TYPE = reader.IsDBNull(12) ? 55 : Convert.ToInt32(reader.GetValue(12)),
                    });
                }
            }
        }
        catch (Exception ex)
        {
            MessageBox.Show("Database Error (Services): " + ex.Message);
        }
        return list;
    }

    /// <summary>
    /// Counts the seller's active products for paging. It applies no search filter, so while a
    /// search is active it still counts all active rows, not only the matching ones. Any error
    /// returns 0.
    /// </summary>
    public int GetTotalCount(string sellerId)
    {
        string query = "SELECT COUNT(*) FROM TEL_PRODUCT WHERE seller_id = :seller_id AND STATUS = 'Y'";
        try
        {
            using (var connection = new OracleConnection(ConnectionString))
            using (var cmd = new OracleCommand(query, connection))
            {
                cmd.Parameters.Add("seller_id", OracleDbType.Varchar2).Value = sellerId;
                connection.Open();
                return Convert.ToInt32(cmd.ExecuteScalar());
            }
        }
        catch
        {
            return 0;
        }
    }

}

/*
 * Turns chosen properties of one or more objects into one batch of parameterized UPDATE
 * statements. Update reads the property names from the lambda bodies and writes one UPDATE per
 * item. Parameters are numbered across the whole batch, so the values line up with a single
 * argument array. UpdateCommand later builds the DbCommand through CMN.Adapt on the connection and
 * transaction it is given.
 */
using System;
using System.Collections.Generic;
using System.Data.Common;
using System.Linq;
using System.Linq.Expressions;
using System.Text;
using System.Text.RegularExpressions;

namespace DBMapper
{
    /// <summary>
    /// Builds UPDATE commands for domain objects: the table is T's name and a member's column its
    /// name, both in snake_case (ServiceLine.Label: service_line.label); rows are keyed by Id.
    /// </summary>
    public class SQLCommandFactory
    {
        public static SQLCommandFactory Current { get; } = new SQLCommandFactory();

        public UpdateCommand Update<T>(T item, params Expression<Func<T, object>>[] fields)
        {
            return Update(new List<T> { item }, fields);
        }

        public UpdateCommand Update<T>(List<T> items, params Expression<Func<T, object>>[] fields)
        {
            // A value-type member arrives wrapped in a conversion to object, so the
            // UnaryExpression is unwrapped to reach the member. Each lambda must be a plain member
            // access such as x => x.Label.
            var members = fields.Select(f => (f.Body is UnaryExpression ? ((UnaryExpression)f.Body).Operand : f.Body) as MemberExpression)
                .Select(m => m.Member.Name).ToList();
            var sql = new StringBuilder();
            var args = new List<object>();
            var key = typeof(T).GetProperty("Id");
            foreach (var item in items)
            {
                // Two items that update one field give UPDATE ... label = @p0 WHERE id = @p1; and
                // then @p2 and @p3, all in one text.
                sql.AppendFormat("UPDATE {0} SET ", Column(typeof(T).Name));
                sql.Append(string.Join(", ", members.Select(m =>
                {
                    args.Add(typeof(T).GetProperty(m).GetValue(item));
                    return string.Format("{0} = @p{1}", Column(m), args.Count - 1);
                })));
                args.Add(key.GetValue(item));
                sql.AppendFormat(" WHERE id = @p{0};", args.Count - 1);
            }
            return new UpdateCommand(sql.ToString(), args.ToArray());
        }

        static string Column(string name)
        {
            // An underscore goes before a capital that follows a lowercase letter or a digit.
            // ServiceLineId becomes service_line_id, while RADate becomes radate.
            return Regex.Replace(name, "(?<=[a-z0-9])([A-Z])", "_$1").ToLower();
        }

        public class UpdateCommand
        {
            readonly string sql_;
            readonly object[] args_;
            public UpdateCommand(string sql, object[] args) { sql_ = sql; args_ = args; }

            public DbCommand CreateCommand(DbConnection conn, DbTransaction tran)
            {
                // With no items the text is empty, so SELECT 0 is sent instead and the command
                // stays valid.
                return CMN.Adapt.Command(conn, tran, sql_.Length == 0 ? "SELECT 0" : sql_, args_);
            }
        }
    }
}

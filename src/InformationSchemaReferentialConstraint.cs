/*
 * One column pair of a foreign key. Rows sharing Constraint_Name form one key: From_* is the
 * referencing side, To_* the referenced side.
 */
namespace EntityFramework.Extensions
{
    public class InformationSchemaReferentialConstraint
    {
        public string From_Schema { get; set; }
        public string From_Table { get; set; }
        public string From_Column { get; set; }

        public string To_Schema { get; set; }
        public string To_Table { get; set; }
        public string To_Column { get; set; }

        public string Constraint_Name { get; set; }
        public string Update_Rule { get; set; }
        public string Delete_Rule { get; set; }
    }
}

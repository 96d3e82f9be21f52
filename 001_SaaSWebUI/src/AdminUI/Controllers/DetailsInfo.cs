using System;
using System.Collections.Generic;
using System.Linq.Expressions;

namespace SaaS.WebUI.AdminUI.Controllers
{
    /// <summary>
    /// This class encapsulates the columnDetails information to get the compiled expression used for matching and filtering
    ///  details information for Metadata element objects on list pages.
    /// </summary>
    class DetailsInfo
    {
        /// <summary>
        /// The definition column to enable columnDetails comparisons and filtering on
        /// </summary>
        public string strDefinitionColName;
        /// <summary>
        /// The type of the columnDetails object on the list page. The columnDetails object holds information for the details column 
        ///  on the list page for the specific columnDetails expression used to match/filter details information.
        /// </summary>
        public Type typeMetaData;
        /// <summary>
        /// The column details used to build the details expressions
        /// </summary>
        public List<string> columnDetails;
        /// <summary>
        /// An expression body comprised of conditional expressions for dynamically getting the details info from the columnDetails object 
        ///  specific property
        /// </summary>
        public List<Expression<Func<object, string>>> details;
        /// <summary>
        /// A Lamba expression the details filtering criteria
        /// </summary>
        public Expression<Func<object, bool>> detailsCriteria;
        /// <summary>
        /// A compiled dynamic lamba funcion comprised of various conditional expressions
        /// </summary>
        public List<Func<object, string>> detailsCompiled;
        /// <summary>
        /// A compiled dynamic lamba funcion comprised of the details criteria
        /// </summary>
        public Func<object, bool> detailsCriteriaCompiled;
    }
}

/*
 * Serves three nested levels of generated sample data (companies, the groups of a company, and the
 * users of a group in a company) through Web API GET actions. Each action loads a list from lazily
 * built static caches, keeps items whose name contains filterByName ignoring case, orders them by
 * a sort key, records the filtered count, then pages with Skip and Take. The data are random
 * numbers made on the first request for each key and kept in static fields, so every request and
 * controller instance sees the same values. Lookups return null when a parent id does not exist,
 * and the group and user lookups run the company check first.
 */
using QuaraZo.Api.DataContract;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.Serialization;
using System.Web.Http;

namespace E_Forms.WebApi.Version1.Controllers
{
    /// <summary>
    /// Empty Namespace and the explicit Name values make the serialized element and member names
    /// the lowercase names given here, not the CLR names.
    /// </summary>
    [DataContract(Name = "company", Namespace = "")]
    public class POCCompany : BaseModel
    {
        [DataMember(Name = "id")]
        public int Id { get; set; }

        [DataMember(Name = "name")]
        public string Name { get; set; }

        [DataMember(Name = "country")]
        public string Country { get; set; }

        [DataMember(Name = "marketValue")]
        public int MarketValue { get; set; }
    }

    /// <summary>
    /// TotalCount holds the number of filtered items before paging, so a client can compute page
    /// counts while CompanyList holds only the current page.
    /// </summary>
    [DataContract(Name = "companiesResponse", Namespace = "")]
    public class POCCompanyListResponse
    {
        [DataMember(Name = "totalCount")]
        public int TotalCount { get; set; }

        [DataMember(Name = "companies")]
        public IEnumerable<POCCompany> CompanyList { get; set; }
    }    

    [DataContract(Name = "group", Namespace = "")]
    public class POCGroup : BaseModel
    {
        [DataMember(Name = "id")]
        public int Id { get; set; }

        [DataMember(Name = "name")]
        public string Name { get; set; }
    }

    [DataContract(Name = "groupsResponse", Namespace = "")]
    public class POCGroupListResponse
    {
        [DataMember(Name = "totalCount")]
        public int TotalCount { get; set; }

        [DataMember(Name = "companyId")]
        public int CompanyId { get; set; }

        [DataMember(Name = "companyName")]
        public string CompanyName { get; set; }

        [DataMember(Name = "groups")]
        public IEnumerable<POCGroup> GroupList { get; set; }
    }

    [DataContract(Name = "user", Namespace = "")]
    public class POCUser : BaseModel
    {
        [DataMember(Name = "id")]
        public int Id { get; set; }

        [DataMember(Name = "name")]
        public string Name { get; set; }

        [DataMember(Name = "age")]
        public int Age { get; set; }
    }

    [DataContract(Name = "usersResponse", Namespace = "")]
    public class POCUserListResponse
    {
        [DataMember(Name = "totalCount")]
        public int TotalCount { get; set; }

        /// <summary>
        /// The lowercase property names do not affect the wire format; the DataMember names decide
        /// it.
        /// </summary>
        [DataMember(Name = "groupId")]
        public int groupId { get; set; }

        [DataMember(Name = "groupName")]
        public string groupName { get; set; }

        [DataMember(Name = "companyId")]
        public int CompanyId { get; set; }

        [DataMember(Name = "companyName")]
        public string CompanyName { get; set; }

        [DataMember(Name = "users")]
        public IEnumerable<POCUser> UserList { get; set; }
    }

    /// <summary>
    /// COntroller
    /// </summary>
    public class UiRouterPocController: ApiController
    {
        #region Model Repository
        /// <summary>
        /// Stays null until the first GetCompaniesFromDB call builds the list; after that the same
        /// list is returned for the life of the static field.
        /// </summary>
        private static IEnumerable<POCCompany> _companyRepo = null;
        /// <summary>
        /// Keyed by company id; an entry is added the first time groups of an existing company are
        /// requested.
        /// </summary>
        private static IDictionary<int, IEnumerable<POCGroup>> _groupRepo 
            = new Dictionary<int, IEnumerable<POCGroup>>();
        /// <summary>
        /// Keyed by "groupId-companyId", so the same group id under two companies gets separate
        /// user lists.
        /// </summary>
        private static IDictionary<string, IEnumerable<POCUser>> _userRepo 
            = new Dictionary<string, IEnumerable<POCUser>>();
        #endregion

        /// <summary>
        /// Example with the 99 generated companies, no filter, sort "id_asc", offset 40, limit 20:
        /// TotalCount is 99 and CompanyList holds ids 41 to 60.
        /// </summary>
        [HttpGet]
        [ActionName("DefaultWebApiAction")]
        public POCCompanyListResponse Get(int limit = 20, int offset = 0, 
            string sort = "id_asc", string filterByName = "")
        {
            POCCompanyListResponse response = new POCCompanyListResponse();
            Func<POCCompany, bool> companyFilter
                = delegate (POCCompany company) {
                    // A null filter becomes the empty string, which every name contains, so no
                    // filter keeps every item; ToLower on both sides makes the match
                    // case-insensitive.
                    return company.Name.ToLower().Contains((filterByName ?? "").ToLower());
                };
            IEnumerable<POCCompany> filteredCompaniesFromDB = GetCompaniesFromDB().Where(companyFilter);
            // Keys are matched exactly and descending keys end in "_des"; any other value,
            // including "id_desc" or null, falls to the default ordering by id ascending.
            switch (sort)
            {
                case "id_asc":
                    filteredCompaniesFromDB = filteredCompaniesFromDB.OrderBy(c => c.Id);
                    break;
                case "id_des":
                    filteredCompaniesFromDB = filteredCompaniesFromDB.OrderByDescending(c => c.Id);
                    break;
                case "name_asc":
                    filteredCompaniesFromDB = filteredCompaniesFromDB.OrderBy(c => c.Name);
                    break;
                case "name_des":
                    filteredCompaniesFromDB = filteredCompaniesFromDB.OrderByDescending(c => c.Name);
                    break;
                case "country_asc":
                    filteredCompaniesFromDB = filteredCompaniesFromDB.OrderBy(c => c.Country);
                    break;
                case "country_des":
                    filteredCompaniesFromDB = filteredCompaniesFromDB.OrderByDescending(c => c.Country);
                    break;
                case "marketValue_asc":
                    filteredCompaniesFromDB = filteredCompaniesFromDB.OrderBy(c => c.MarketValue);
                    break;
                case "marketValue_des":
                    filteredCompaniesFromDB = filteredCompaniesFromDB.OrderByDescending(c => c.MarketValue);
                    break;
                default:
                    filteredCompaniesFromDB = filteredCompaniesFromDB.OrderBy(c => c.Id);
                    break;
            }

            // The query is deferred, so Count runs the filter and sort once and ToList below runs
            // them again.
            response.TotalCount = filteredCompaniesFromDB.Count();
            // Skip past the end yields an empty list, and a negative limit makes Take return
            // nothing.
            response.CompanyList = filteredCompaniesFromDB.Skip(offset).Take(limit).ToList();
            return response;
        }

        /// <summary>
        /// Here id is a company id; the method returns null when no company has that id.
        /// </summary>
        [HttpGet]
        [ActionName("DefaultWebApiAction")]
        public POCGroupListResponse Get(int id, int limit = 20, int offset = 0,
            string sort = "id_asc", string filterByName = "")
        {
            // Null here means the company is unknown, since GetGroupsByCompanyIdFromDB checks the
            // company before building groups.
            IEnumerable<POCGroup> groupList_id = GetGroupsByCompanyIdFromDB(id);
            if (groupList_id == null)
            {
                return null;
            }

            POCGroupListResponse response = new POCGroupListResponse();
            Func<POCGroup, bool> groupFilter
                = delegate (POCGroup group) {
                    return group.Name.ToLower().Contains((filterByName ?? "").ToLower());
                };
            IEnumerable<POCGroup> filteredGroupsFromDB = groupList_id.Where(groupFilter);
            switch (sort)
            {
                case "id_asc":
                    filteredGroupsFromDB = filteredGroupsFromDB.OrderBy(c => c.Id);
                    break;
                case "id_des":
                    filteredGroupsFromDB = filteredGroupsFromDB.OrderByDescending(c => c.Id);
                    break;
                case "name_asc":
                    filteredGroupsFromDB = filteredGroupsFromDB.OrderBy(c => c.Name);
                    break;
                case "name_des":
                    filteredGroupsFromDB = filteredGroupsFromDB.OrderByDescending(c => c.Name);
                    break;
                default:
                    filteredGroupsFromDB = filteredGroupsFromDB.OrderBy(c => c.Id);
                    break;
            }

            response.TotalCount = filteredGroupsFromDB.Count();
            response.CompanyId = id;
            // First finds a match because a non-null group list is returned only for an existing
            // company id.
            response.CompanyName = GetCompaniesFromDB().First(c => c.Id == id).Name;
            response.GroupList = filteredGroupsFromDB.Skip(offset).Take(limit).ToList();
            return response;
        }

        /// <summary>
        /// id is the group id and id2 the company id; the response is null unless both exist and
        /// the group belongs to that company's generated list.
        /// </summary>
        [HttpGet]
        [ActionName("DefaultApiWithChild")]
        public POCUserListResponse GetUsersFromGroup(int id, int id2, int limit = 20, int offset = 0,
            string sort = "id_asc", string filterByName = "")
        {
            // The argument order is group id first, then company id.
            IEnumerable<POCUser> usersList_id2 = GetUsersByGroupIdAndCompanyIdFromDB(id, id2);
            if (usersList_id2 == null)
            {
                return null;
            }

            POCUserListResponse response = new POCUserListResponse();
            Func<POCUser, bool> userFilter
                = delegate (POCUser user) {
                    return user.Name.ToLower().Contains((filterByName ?? "").ToLower());
                };
            IEnumerable<POCUser> filteredUsersFromDB = usersList_id2.Where(userFilter);
            switch (sort)
            {
                case "id_asc":
                    filteredUsersFromDB = filteredUsersFromDB.OrderBy(c => c.Id);
                    break;
                case "id_des":
                    filteredUsersFromDB = filteredUsersFromDB.OrderByDescending(c => c.Id);
                    break;
                case "name_asc":
                    filteredUsersFromDB = filteredUsersFromDB.OrderBy(c => c.Name);
                    break;
                case "name_des":
                    filteredUsersFromDB = filteredUsersFromDB.OrderByDescending(c => c.Name);
                    break;
                case "age_asc":
                    filteredUsersFromDB = filteredUsersFromDB.OrderBy(c => c.Age);
                    break;
                case "age_des":
                    filteredUsersFromDB = filteredUsersFromDB.OrderByDescending(c => c.Age);
                    break;
                default:
                    filteredUsersFromDB = filteredUsersFromDB.OrderBy(c => c.Id);
                    break;
            }

            response.TotalCount = filteredUsersFromDB.Count();
            response.groupId = id;
            // The group name is looked up among the groups of company id2; the earlier null check
            // already proved group id is in that list.
            response.groupName = GetGroupsByCompanyIdFromDB(id2).First(g => g.Id == id).Name;
            response.CompanyId = id2;
            // The company lookup cannot miss here, because the user list exists only when company
            // id2 exists.
            response.CompanyName = GetCompaniesFromDB().First(c => c.Id == id2).Name;
            response.UserList = filteredUsersFromDB.Skip(offset).Take(limit).ToList();
            return response;
        }

        [NonAction]
        IEnumerable<POCCompany> GetCompaniesFromDB()
        {
            if (_companyRepo == null)
            {
                List<POCCompany> CompanyList = new List<POCCompany>();

                // A new Random is made for each build, so the names differ between application
                // runs.
                var rnd = new Random();
                // The loop runs for i from 1 to 99, giving 99 companies with ids 1 through 99.
                for (int i = 1; i < 100; i++)
                {
                    POCCompany comp = new POCCompany
                    {
                        Id = i,
                        Name = rnd.Next(999).ToString() + " Company",
                        Country = rnd.Next(999).ToString() + " Country",
                        MarketValue = rnd.Next(999)
                    };
                    CompanyList.Add(comp);
                }
                _companyRepo = CompanyList;
            }
            return _companyRepo;
        }

        [NonAction]
        IEnumerable<POCGroup> GetGroupsByCompanyIdFromDB(int companyId)
        {
            // An unknown company id returns null without adding a cache entry, so it never creates
            // groups.
            if (GetCompaniesFromDB().FirstOrDefault(c => c.Id == companyId) == null)
            {
                return null;
            }
            // Groups are built once per company; every company gets ids 1 to 99, with names drawn
            // at random.
            if (!_groupRepo.ContainsKey(companyId))
            {
                List<POCGroup> CompanyGroupsList = new List<POCGroup>();

                var rnd = new Random();
                for (int i = 1; i < 100; i++)
                {
                    POCGroup group = new POCGroup
                    {
                        Id = i,
                        Name = rnd.Next(999).ToString() + " Group"
                    };
                    CompanyGroupsList.Add(group);
                }
                _groupRepo.Add(companyId, CompanyGroupsList);
            }
            return _groupRepo[companyId];
        }

        IEnumerable<POCUser> GetUsersByGroupIdAndCompanyIdFromDB(int groupId, int companyId)
        {
            // Both checks must pass: the company must exist and its generated group list must
            // contain groupId, otherwise the result is null.
            IEnumerable<POCGroup> companyGroups = GetGroupsByCompanyIdFromDB(companyId);
            if (companyGroups == null || companyGroups.FirstOrDefault(c => c.Id == groupId) == null)
            {
                return null;
            }
            // Example: group 5 in company 12 gives the key "5-12".
            String key = groupId.ToString() + "-" + companyId.ToString();
            if (!_userRepo.ContainsKey(key))
            {
                List<POCUser> groupUsersList = new List<POCUser>();

                var rnd = new Random();
                for (int i = 1; i < 100; i++)
                {
                    POCUser user = new POCUser
                    {
                        Id = i,
                        Name = rnd.Next(999).ToString() + " User",
                        Age = rnd.Next(20, 65),
                    };
                    groupUsersList.Add(user);
                }
                _userRepo.Add(key, groupUsersList);
            }
            return _userRepo[key];
        }

    }

}

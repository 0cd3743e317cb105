/*
 * The activity categories view model: the user's categories (the built-in Worked Hours and Break
 * first), the one being edited, saving and deleting, and sharing categories with team members.
 * A shared category is a copy owned by the member whose CategorySourceId is the leader's category
 * id; sharing again updates the copy and unsharing deletes it. Members are told through a
 * notification so their devices sync the categories.
 */
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using TimesheetExpress.Extensions;
using TimesheetExpress.Models;

namespace TimesheetExpress.ViewModels
{
    /// <summary>
    /// CategoryList can be null; each method here checks it before use, so calls made before it is
    /// filled leave the list alone.
    /// </summary>
    public class CategoryListViewModel : ViewModelBase
    {
        #region Declaration
        public bool IsEditingItem;
        public bool IsGridSwiping;
        public bool IsLayoutRefresh;

        public ObservableCollection<CategoryItem> CategoryList { get; set; }
        public CategoryItem CurrentItem { get; set; }
        public CategoryItem CurrentSwipeItem { get; set; }
        #endregion

        #region Public methods
        /// <summary>
        /// Removes the category from the store and the list; built-in and shared-in categories
        /// stay. With pushChanges the deletion goes to the cloud in the background.
        /// </summary>
        public async Task DeleteCategory(CategoryItem categoryItem, bool pushChanges, bool isSilent)
        {
            // Null, the built-in ids and read-only shared-in copies return without touching the
            // store or the list.
            if (categoryItem == null || IsBuiltIn(categoryItem) || categoryItem.CategoryIsReadOnly)
                return;

            // The flag is set on the caller's object itself, so the item reads as deleted wherever
            // it is still referenced.
            categoryItem.Deleted = true;
            await DB.CategoryManager.DeleteTaskAsync(categoryItem);
            CategoryList?.Remove(categoryItem);

            // isSilent is inverted into the push's argument.
            if (pushChanges)
                DB.PushAllBackground(!isSilent);
        }

        public async Task<int> DeleteSelectedCategories()
        {
            int count = 0;

            if (CategoryList != null)
            {
                // ToList takes a snapshot because DeleteCategory removes items from CategoryList
                // while this loop runs; enumerating the collection itself would throw once it is
                // modified.
                foreach (var categoryItem in CategoryList.Where(x => x.IsSelected || x.IsSwipeSelected).ToList())
                {
                    categoryItem.IsSwipeSelected = false;
                    // Protected items are only deselected, so they do not stay ticked after the
                    // delete.
                    if (IsBuiltIn(categoryItem) || categoryItem.CategoryIsReadOnly)
                    {
                        categoryItem.SetSelected(false);
                        continue;
                    }

                    // pushChanges false gives one push per batch instead of one per category.
                    await DeleteCategory(categoryItem, false, true);
                    count++;
                }
            }

            // One silent push after the loop, made even when nothing was deleted.
            DB.PushAllBackground(false);

            // Skipped items are not counted: Break plus two own categories selected returns 2.
            return count;
        }

        public async Task RetrieveData()
        {
            // The results go to Global.SyncToViewModels rather than straight into CategoryList.
            var categoryList = await DB.RetrieveCategoryItems(Global.CurrentUserId, false);
            Global.SyncToViewModels(categoryList);
        }

        /// <summary>
        /// A new category joins the list once saved; the built-in ones are never saved.
        /// </summary>
        public async Task SaveCategory(CategoryItem categoryItem, bool isSilent)
        {
            if (categoryItem == null || IsBuiltIn(categoryItem))
                return;

            await DB.SaveCategoryItem(categoryItem);

            // Contains compares references here, since neither CategoryItem nor its base overrides
            // Equals, so an edited item already listed is not added twice.
            if (CategoryList != null && !CategoryList.Contains(categoryItem))
                CategoryList.Add(categoryItem);

            DB.PushAllBackground(!isSilent);
        }

        public async Task<int> ShareSelectedCategories(List<TeamMemberItem> teamMembers, bool notifyMembers)
        {
            var categories = SelectedOwnCategories();
            // One fetch before the loops serves every member; matching below uses UserId and
            // CategorySourceId.
            var copies = await DB.CategoryManager.GetCategoryItemsByIdsAsync(categories.Select(x => x.Id).ToList(), true);
            var memberIds = MemberIds(teamMembers);

            foreach (var memberId in memberIds)
            {
                foreach (var category in categories)
                {
                    // Reusing a found copy is what makes sharing again an update instead of a
                    // duplicate.
                    var copy = copies.FirstOrDefault(x => x.UserId == memberId && x.CategorySourceId == category.Id) ?? new CategoryItem();
                    copy.UserId = memberId;
                    copy.CategorySourceId = category.Id;
                    copy.CategoryDescription = category.CategoryDescription;
                    copy.CategoryIncludesTax = category.CategoryIncludesTax;
                    copy.CategoryIsAutoStop = category.CategoryIsAutoStop;
                    copy.CategoryIsBillable = category.CategoryIsBillable;
                    copy.CategoryIsExpense = category.CategoryIsExpense;
                    copy.CategoryIsJob = category.CategoryIsJob;
                    copy.CategoryIsLiveTrack = category.CategoryIsLiveTrack;
                    copy.CategoryNotes = category.CategoryNotes;
                    copy.CategoryRate = category.CategoryRate;
                    await DB.SaveCategoryItem(copy);
                }

                // One notification per member, naming the count, and none when nothing was
                // selected.
                if (notifyMembers && categories.Count > 0)
                    await DB.SendMessage(memberId, $"{Global.CurrentUser.UserName} has shared {CountText(categories.Count)} with you");
            }

            // Awaited, unlike the background pushes elsewhere, so the copies and messages are
            // pushed before the call returns.
            await DB.PushAllAsync();
            CategoryList?.DeselectAll(true);

            // Counts categories, not copies: two categories shared with three members saves six
            // copies and returns 2; with no member other than the current user it returns 0.
            return memberIds.Count > 0 ? categories.Count : 0;
        }

        public async Task<int> UnshareSelectedCategories(List<TeamMemberItem> teamMembers, bool notifyMembers)
        {
            var categories = SelectedOwnCategories();
            var copies = await DB.CategoryManager.GetCategoryItemsByIdsAsync(categories.Select(x => x.Id).ToList(), true);
            var memberIds = MemberIds(teamMembers);
            int count = 0;

            foreach (var memberId in memberIds)
            {
                // Only this member's copies of the selected categories are removed here; copies
                // held by other members wait for their own pass of the loop.
                var memberCopies = copies.Where(x => x.UserId == memberId).ToList();
                foreach (var copy in memberCopies)
                {
                    copy.Deleted = true;
                    await DB.CategoryManager.DeleteTaskAsync(copy);
                }

                // Counts copies: two categories shared with three members gives 6.
                count += memberCopies.Count;

                if (notifyMembers && memberCopies.Count > 0)
                    await DB.SendMessage(memberId, $"{Global.CurrentUser.UserName} has unshared {CountText(memberCopies.Count)} with you");
            }

            await DB.PushAllAsync();
            CategoryList?.DeselectAll(true);

            return count;
        }
        #endregion

        #region Private methods
        static string CountText(int count)
        {
            // 1 gives "1 category", 3 gives "3 categories".
            return count == 1 ? "1 category" : count + " categories";
        }

        static bool IsBuiltIn(CategoryItem categoryItem)
        {
            return categoryItem.Id == Global.Default_Category_Id || categoryItem.Id == Global.Default_Break_Category_Id;
        }

        static List<string> MemberIds(List<TeamMemberItem> teamMembers)
        {
            // The current user and repeated members are dropped, so no one gets a copy of their
            // own category or two notifications.
            return teamMembers.Select(x => x.MemberId).Where(x => x != Global.CurrentUserId).Distinct().ToList();
        }

        List<CategoryItem> SelectedOwnCategories()
        {
            // Items without an Id have never been saved and so cannot be any copy's
            // CategorySourceId; a null list gives an empty selection.
            return (CategoryList ?? new ObservableCollection<CategoryItem>())
                .Where(x => (x.IsSelected || x.IsSwipeSelected) && !IsBuiltIn(x) && !x.CategoryIsReadOnly && x.Id != null)
                .ToList();
        }
        #endregion
    }
}

// Stand-in for Autodesk.Revit.DB.WorksharingUtils, CheckoutStatus and ModelUpdatesStatus (Revit API): the stand-in's
// documents are not workshared, so every element is the current user's and current with the central model.
using System;
using System.Collections.Generic;
using System.Linq;

namespace Autodesk.Revit.DB
{
    public enum CheckoutStatus { OwnedByCurrentUser = 0, OwnedByOtherUser = 1, NotOwned = 2 }

    public enum ModelUpdatesStatus { CurrentWithCentral = 0, UpdatedInCentral = 1, NotYetInCentral = 2, DeletedInCentral = 3 }

    public static partial class WorksharingUtils
    {
        public static CheckoutStatus GetCheckoutStatus(Document document, ElementId elementId) =>
            GetCheckoutStatus(document, elementId, out _);

        public static CheckoutStatus GetCheckoutStatus(Document document, ElementId elementId, out string owner)
        {
            Require(document, elementId);
            owner = document.IsWorkshared ? document.Application.Username : "";
            return CheckoutStatus.OwnedByCurrentUser;
        }

        public static ModelUpdatesStatus GetModelUpdatesStatus(Document document, ElementId elementId)
        {
            Require(document, elementId);
            return document.IsWorkshared && document.Added.Contains(elementId) ? ModelUpdatesStatus.NotYetInCentral : ModelUpdatesStatus.CurrentWithCentral;
        }

        // Checking out in a document that is not workshared takes nothing: every element is already the user's.
        public static ICollection<ElementId> CheckoutElements(Document document, ICollection<ElementId> elementsToCheckout)
        {
            if (document == null) throw new Autodesk.Revit.Exceptions.ArgumentNullException(nameof(document));
            if (elementsToCheckout == null) throw new Autodesk.Revit.Exceptions.ArgumentNullException(nameof(elementsToCheckout));
            return elementsToCheckout.Where(id => document.GetElement(id) != null).ToList();
        }

        static void Require(Document document, ElementId elementId)
        {
            if (document == null) throw new Autodesk.Revit.Exceptions.ArgumentNullException(nameof(document));
            if (elementId == null || elementId == ElementId.InvalidElementId)
                throw new Autodesk.Revit.Exceptions.ArgumentException("The element id is not valid.");
        }
    }
}

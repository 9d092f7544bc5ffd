for element in elements:
    report("Door %s" % element.Id)
    element.LookupParameter("Comments").Set("Checked")
